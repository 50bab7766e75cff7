/*
 * Gathers static helpers used across the program: Deflate compression and certificate export,
 * registry reads and writes under a fixed base key, XSLT transforms whose stylesheets come from an
 * XSLT folder under the application base directory, string, id and date utilities, contact-address
 * checks, a reversible shift cipher over digits and letters, Win32 and UI Automation window
 * helpers, byte-pattern search, and two REST lookups that return JSON data as dictionaries or
 * tuples. The only shared state is the Random that GetId draws from. The string-based XML helpers
 * parse their input and delegate to the XmlDocument overloads. IsValid dispatches to the Verify
 * methods, which report success with an empty string, and decodeCfPaziente reverses the layout
 * that encodeCfPaziente builds.
 */
using Eu.Teltaza.MilleCommons.Utility.MIME;
using Utility.SMTPEmail;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Xsl;
using System.Xml;
using System.Reflection;
using Eu.Teltaza.MilleCommons.Utility;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using RestSharp;
using System.Net;
using System.Net.Http;
using Microsoft.Win32;
using System.Windows.Automation;
using System.Security;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Newtonsoft.Json;

namespace Utility
{
  /// <summary>
  /// All members are static except encodeCfPaziente, so callers use Tools.Member without creating
  /// an instance.
  /// </summary>
  public class Tools
  {
    #region Definizioni Dichiarate

    /// <summary>
    /// Carriage Return - Line Feed (CRLF) convention used by BAClient (MilleUtils.post method)
    /// </summary>
    public const string CRLF = "\r\n";

    /// <summary>
    /// UNDEFINED is the first member, so it is the default value of an uninitialized field of this
    /// type and keeps "not set" apart from an explicit YES or NO.
    /// </summary>
    public enum ThreeStateType
    {
      UNDEFINED,
      YES,
      NO
    }

    /// <summary>
    /// Indentifica il tipo di contatto a cui corrisponde una certa stringa + valorizzato a UNK se non nota.
    /// </summary>
    public enum ContactAddressType
    {
      /// <summary>
      /// As the first member, UNK is default(ContactAddressType). IsValid routes it to its default
      /// branch, which fills infoMsg and leaves errMsg empty, so an UNK contact counts as valid.
      /// </summary>
      UNK,
      EMAIL,
      TELEFONO_CELLULARE,
      TELEFONO,
      /// <summary>
      /// PEC is checked with the same EmailAddress validation as EMAIL; only the error text
      /// returned by VerifyPecAddress differs.
      /// </summary>
      PEC
    }

    #endregion

    #region certificati e compressione

    /// <summary>
    /// Exports only the public certificate in DER form (X509ContentType.Cert), so no private key is
    /// written. Any exception from the export or the write is caught and dropped, and the caller
    /// gets no result or signal.
    /// </summary>
    public static void SaveCertificateToFile(X509Certificate certificate, string filePath)
    {
      try
      {
        byte[] certificateBytes = certificate.Export(X509ContentType.Cert);
        // WriteAllBytes creates or overwrites the file, but the folder must already exist;
        // otherwise the exception lands in the empty catch below and nothing is written.
        File.WriteAllBytes(filePath, certificateBytes);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Produces raw Deflate data without a zlib or gzip header, which is the format DecompressData
    /// reads back.
    /// </summary>
    public static byte[] DeflateData(byte[] input)
    {
      using (MemoryStream outputStream = new MemoryStream())
      {
        using (DeflateStream deflateStream = new DeflateStream(outputStream, CompressionMode.Compress))
        {
          deflateStream.Write(input, 0, input.Length);
        }
        // ToArray runs only after the inner using has disposed the DeflateStream, because disposal
        // flushes the final compressed block; reading the buffer inside that block could return
        // truncated output. MemoryStream.ToArray still works after the stream has been closed by
        // that disposal.
        return outputStream.ToArray();
      }
    }

    /// <summary>
    /// Reverses DeflateData by wrapping the input in a MemoryStream and inflating everything into a
    /// growable buffer. Input that is not valid raw Deflate data makes CopyTo throw
    /// InvalidDataException.
    /// </summary>
    public static byte[] DecompressData(byte[] input)
    {
      using (MemoryStream inputStream = new MemoryStream(input))
      {
        using (MemoryStream outputStream = new MemoryStream())
        {
          using (DeflateStream deflateStream = new DeflateStream(inputStream, CompressionMode.Decompress))
          {
            deflateStream.CopyTo(outputStream);
          }
          return outputStream.ToArray();
        }
      }
    }

    #endregion

    #region gestione registro
    /// <summary>
    /// These accessors return the static hive keys from Microsoft.Win32.Registry; callers pass them
    /// as the root argument of the Registry helpers below.
    /// </summary>
    public static Microsoft.Win32.RegistryKey HKLM()
    {
      return Microsoft.Win32.Registry.LocalMachine;
    }
    public static Microsoft.Win32.RegistryKey HKCU()
    {
      return Microsoft.Win32.Registry.CurrentUser;
    }

    public static Microsoft.Win32.RegistryKey HKCR()
    {
      return Microsoft.Win32.Registry.ClassesRoot;
    }

    public static Microsoft.Win32.RegistryKey HKCC()
    {
      return Microsoft.Win32.Registry.CurrentConfig;
    }

    public static Microsoft.Win32.RegistryKey HKU()
    {
      return Microsoft.Win32.Registry.Users;
    }

    /// <summary>
    /// Returns a relative path with a trailing backslash, so a subkey name can be appended
    /// directly, as RegistryMwGateKey does.
    /// </summary>
    public static string RegistryElvetiaKey()
    {
      return "SOFTWARE\\Elvetia-Dedalus\\";
    }

    /// <summary>
    /// Concatenates onto the base path and keeps the trailing backslash, so the result can be
    /// extended the same way.
    /// </summary>
    public static string RegistryMwGateKey()
    {
      return RegistryElvetiaKey() + "mw_gate\\";
    }

    [Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')", false)]
    public static bool RegistryKeyExists(RegistryKey root, string key)
    {
      // Opens the key read-only. Only the existence of the subkey is tested; its values are not
      // looked at.
      RegistryKey rk = root.OpenSubKey(key, false);
      if (rk != null)
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    [Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')", false)]
    public static bool RegistryStringValueExists(RegistryKey root, string key, string stringValueName)
    {
      // Returns true only when both the subkey and the named value exist. A value that exists but
      // holds an empty string still returns true, because GetValue then returns "" rather than
      // null.
      RegistryKey rk = root.OpenSubKey(key, false);
      if (rk != null)
      {
        if (rk.GetValue(stringValueName) != null)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      else
      {
        return false;
      }
    }

    [Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')", false)]
    public static string RegistryGet(RegistryKey root, string key, string stringValueName)
    {
      RegistryKey rk = root.OpenSubKey(key, false);
      if (rk != null)
      {
        // A missing value yields the string.Empty default, so callers cannot tell a missing value
        // from an empty one. Non-string values are turned into text by ToString; for example, a
        // DWORD of 1 comes back as "1".
        return rk.GetValue(stringValueName, string.Empty).ToString();
      }
      else
      {
        return string.Empty;
      }
    }

    [Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')", false)]
    public static bool RegistrySet(RegistryKey root, string key, string stringValueName, string stringValueValue)
    {
      // Opens the key writable first and falls back to CreateSubKey, which creates every missing
      // level of the path. Writing under HKLM normally needs elevated rights, and a denied open
      // throws instead of returning false.
      RegistryKey rk = root.OpenSubKey(key, true);
      if (rk == null)
      {
        rk = root.CreateSubKey(key);
      }
      if (rk != null)
      {
        // Passing a string makes SetValue store a REG_SZ value, replacing any existing value of
        // that name.
        rk.SetValue(stringValueName, stringValueValue);
        return true;
      }
      else
      {
        return false;
      }
    }

    [Obsolete("NON USARE! (l'accesso diretto al registro è deprecato -> usare metodi della classe ''ManagerProxy.getInstance().PropertiesManager'')", false)]
    public static string GetRegionCodeFromRegistry()
    {
      // Reads the REGIONE value under the OPZIONI subkey of the base path. It returns "" when the
      // key or the value is missing, and converts any stored value to text with Convert.ToString.
      string retVal = "";
      using (RegistryKey lmKey = Microsoft.Win32.Registry.LocalMachine)
      {
        var regRegionKey = lmKey.OpenSubKey($@"SOFTWARE\Elvetia-Dedalus\OPZIONI", false);
        if (regRegionKey != null)
        {
          object keyValue = regRegionKey.GetValue("REGIONE");
          if (keyValue != null)
            retVal = Convert.ToString(keyValue);
        }
      }
      return retVal;
    }
    #endregion

    //##################################################################################
    #region routine XML e XSLT

    public static XmlDocument XsltTransformCore(XmlDocument inputXdom, string xsltRelFileName)
    {
      string resultString = string.Empty;
      XmlDocument returnXdom = new XmlDocument();
      try
      {
        XmlNodeReader xmlNodeReader = new XmlNodeReader(inputXdom);
        XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
        // The stylesheet path resolves to BaseDirectory\XSLT\xsltRelFileName, so the name may
        // include subfolders. If the name is an absolute path, Path.Combine returns it unchanged
        // and the XSLT folder is ignored.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string xsltFolder = Path.Combine(baseDir, "XSLT");
        string xsltFile = Path.Combine(xsltFolder, xsltRelFileName);
        // Loads with default XsltSettings, so the document() function and embedded script are off.
        // Stylesheets that need document() must go through the WithEnableDocumentFunction
        // overloads.
        xslCompiledTransform.Load(xsltFile);
        Stream stream = new MemoryStream();
        // The writer takes the stylesheet's xsl:output settings, so the encoding, indentation and
        // declaration of the output follow the XSLT.
        XmlWriter xmlWriter = XmlWriter.Create(stream, xslCompiledTransform.OutputSettings);
        xslCompiledTransform.Transform(xmlNodeReader, xmlWriter);

        // Rewinds the memory stream before reading it. Without this, Load would start at the end
        // of the stream, find no content, and throw.
        stream.Position = 0;
        // The transform output must be a well-formed document with a single root. Text or fragment
        // output makes Load throw, and the exception is rethrown to the caller.
        returnXdom.Load(stream);
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return returnXdom;
    }

    /// <summary>
    /// TRASFORMA UN XML SECONDO UN XSLT
    /// </summary>
    /// <param name="xml"></param>
    /// <param name="xsltRelFileName"></param>
    /// <returns></returns>
    public static string XsltTransformCore(string xml, string xsltRelFileName, bool enableDocumentFunction = false)
    {
      // Parses the string and delegates to one of the XmlDocument overloads according to
      // enableDocumentFunction. Malformed input throws from LoadXml before any stylesheet is
      // loaded.
      string resultString = string.Empty;
      XmlDocument inputXdom = new XmlDocument();
      XmlDocument resultXdom = new XmlDocument();

      try
      {
        inputXdom.LoadXml(xml);

        if (!enableDocumentFunction)
          resultXdom = XsltTransformCore(inputXdom, xsltRelFileName);
        else
          resultXdom = XsltTransformWithEnableDocumentFunctionCore(inputXdom, xsltRelFileName);

        // InnerXml of a document includes an XML declaration node if the transform wrote one, so
        // the returned string may begin with <?xml ...?>.
        resultString = resultXdom.InnerXml;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return resultString;
    }

    public static XmlDocument XsltTransformWithEnableDocumentFunctionCore(XmlDocument inputXdom, string xsltRelFileName)
    {
      string resultString = string.Empty;
      XmlDocument returnXdom = new XmlDocument();
      try
      {
        XmlNodeReader xmlNodeReader = new XmlNodeReader(inputXdom);
        // EnableDocumentFunction lets the stylesheet call document(). The XmlUrlResolver passed to
        // Load then resolves those URIs, and any xsl:include or xsl:import, relative to the
        // stylesheet file.
        XsltSettings xsltSettings = new XsltSettings();
        xsltSettings.EnableDocumentFunction = true;
        XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string xsltFolder = Path.Combine(baseDir, "XSLT");
        string xsltFile = Path.Combine(xsltFolder, xsltRelFileName);

        // Resolution of external resources happens through the resolver both while loading and
        // during the transform, so relative files are found next to the stylesheet in the XSLT
        // folder.
        xslCompiledTransform.Load(xsltFile, xsltSettings, new XmlUrlResolver());

        Stream stream = new MemoryStream();
        XmlWriter xmlWriter = XmlWriter.Create(stream, xslCompiledTransform.OutputSettings);
        xslCompiledTransform.Transform(xmlNodeReader, xmlWriter);

        //Uso lo stream e non il textWriter perchè una sola trasformazione con textWriter trasformava un caratteri non spaziabili in 2, mentre con lo stream no (almeno sulla preparazione nuiva ko)
        stream.Position = 0;
        returnXdom.Load(stream);
      }
      catch (DecoderFallbackException dex)
      {
        // Reached when bytes met during the transform or the reload cannot be decoded. The
        // undecodable bytes are rendered with the system default encoding only to be placed in the
        // message of the new plain Exception.
        Encoding myEncoding = Encoding.Default;
        string EncodedString = myEncoding.GetString(dex.BytesUnknown);
        throw new Exception("This file contains unexpected characters. The following character was found in the file: " + EncodedString);
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return returnXdom;
    }

    /// <summary>
    /// Works like the file-based variant, but the stylesheet comes from a caller-supplied
    /// XmlReader. Relative URIs in document() or includes resolve against that reader's base URI
    /// instead of the XSLT folder.
    /// </summary>
    public static XmlDocument XsltTransformWithEnableDocumentFunctionCore(XmlDocument inputXdom, XmlReader xslt)
    {
      string resultString = string.Empty;
      XmlDocument returnXdom = new XmlDocument();
      try
      {
        XmlNodeReader xmlNodeReader = new XmlNodeReader(inputXdom);
        XsltSettings xsltSettings = new XsltSettings();
        xsltSettings.EnableDocumentFunction = true;
        XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();

        xslCompiledTransform.Load(xslt, xsltSettings, new XmlUrlResolver());

        Stream stream = new MemoryStream(); 
        XmlWriter xmlWriter = XmlWriter.Create(stream, xslCompiledTransform.OutputSettings);
        xslCompiledTransform.Transform(xmlNodeReader, xmlWriter);

        //Uso lo stream e non il textWriter perchè una sola trasformazione con textWriter trasformava un caratteri non spaziabili in 2, mentre con lo stream no (almeno sulla preparazione nuiva ko)
        stream.Position = 0;
        returnXdom.Load(stream);
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return returnXdom;
    }

    /// <summary>
    /// TRASFORMA UNA STRINGA XML CON IL FILE XSTL "XSLTFILE" (USATO DA interfaccia_REF_CDA2WIN.aspx
    /// PER TRASFORMARE IN STRINGA XML IN ENTRATA DA CID)
    /// ES:
    ///  string xmlString = Server.HtmlDecode(nstrContentCDA);
    ///  string xsltStringResult = Tools.XsltTransformString(xmlString,NSTR_XSLT_FILE);
    /// </summary>
    /// <param name="xmlString"></param>
    /// <param name="xsltFile"></param>
    /// <returns></returns>
    public static string XsltTransformString(string xmlString, string xsltFile)
    {
      // Unlike the other transforms, the input is parsed before the try block. The result is the
      // raw text written to a StringWriter rather than a reloaded XmlDocument, so text or HTML
      // output is returned as is.
      string resultString = string.Empty;
      XmlDocument returnXdom = new XmlDocument();
      XmlDocument inputXdom = new XmlDocument();
      inputXdom.LoadXml(xmlString);

      try
      {
        XsltSettings xsltSettings = new XsltSettings();
        xsltSettings.EnableDocumentFunction = true;
        XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();

        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string xsltFolder = Path.Combine(baseDir, "XSLT");
        string xsltPath = Path.Combine(xsltFolder, xsltFile);

        xslCompiledTransform.Load(xsltPath, xsltSettings, new XmlUrlResolver());


        using (XmlNodeReader xmlNodeReader = new XmlNodeReader(inputXdom))
        {
          using (StringWriter writer = new StringWriter())
          {
            using (XmlWriter xmlWriter = XmlWriter.Create(writer, xslCompiledTransform.OutputSettings))
            {
              xslCompiledTransform.Transform(xmlNodeReader, xmlWriter);
              // The writer targets a StringWriter, which is UTF-16. Any declaration emitted
              // therefore reports utf-16, whatever encoding xsl:output names.
              resultString = writer.ToString();
            }
          }
        }

      }
      catch (Exception ex)
      {
        throw ex;
      }
      return resultString;
    }

    /// <summary>
    /// MODIFICA O AGGIUNGE UN NODO NEL XMLDOCUMENT PASSATO COME PRIMO PARAMETRO
    /// </summary>
    /// <param name="xd"></param>
    /// <param name="elementName"></param>
    /// <param name="elementValue"></param>
    /// <returns></returns>
    public static XmlDocument SetXmlValue(XmlDocument xd, XmlNamespaceManager nsXml, string elementName, string elementValue)
    {
      try
      {
        string xmlNode;
        string xmlParentNode;

        // Splits the XPath at its last slash. For "root/a/b", the parent path is "root/a" and the
        // node name is "b"; with no slash, the parent path is empty.
        int i = elementName.LastIndexOf("/");
        //predendo tutto quello che c'è dopo l'ultimo "/" ottengo il nome del paramentro da cambiare
        if (i == -1)
        {
          xmlNode = elementName;
          xmlParentNode = string.Empty;
        }
        else
        {
          xmlNode = elementName.Substring(i + 1);
          xmlParentNode = elementName.Substring(0, i);
        }
        //verifico se il nodo esiste
        XmlNode xn = xd.SelectSingleNode(xmlParentNode, nsXml);
        // When the parent path matches nothing, MilleUtils.SetValue is called with that path and
        // an empty value before the child is looked up.
        if (xn == null)
        {
          MilleUtils.SetValue(xd, nsXml, xmlParentNode, "");
        }
        // Looks up the full path. When it is missing, an element named after the last path segment
        // is created and appended under the parent found again by its path.
        XmlNode n = xd.SelectSingleNode(elementName, nsXml);
        if (n == null)
        {
          //n è null, quindi inserisco il nodo
          n = xd.SelectSingleNode(xmlParentNode, nsXml);
          XmlNode xe = xd.CreateElement(xmlNode);
          // InsertAfter with LastChild appends the new element. On a parent with no children,
          // LastChild is null and InsertAfter inserts at the start, which is the same position.
          n.InsertAfter(xe, n.LastChild);
        }
        //il nodo esiste e setto il valore
        //nel caso di questa patch, però, devo sostituire l'intero nodo
        //(che è stato aggiunto dal wcf con l'encoding errato)
        //così come era stato salvato dal codice nella base dati lato MW
        xd.SelectSingleNode(elementName, nsXml).InnerXml = elementValue;
      }
      catch (Exception kex)
      {
        throw kex;
      }
      // The document is changed in place and the same instance is returned. elementValue was
      // assigned through InnerXml, so it is parsed as markup: "<x/>" becomes a child element, and
      // an unescaped "&" makes the assignment throw.
      return xd;
    }

    /// <summary>
    /// Pretty-prints through XmlTextWriter with Indented formatting, which by default indents with
    /// two spaces. The document itself is not modified.
    /// </summary>
    public static string GetIndentedXml(XmlDocument xd)
    {
      string resultString = string.Empty;
      try
      {
        System.IO.StringWriter sw = new System.IO.StringWriter(new System.Text.StringBuilder());
        XmlTextWriter xtw = new XmlTextWriter(sw);
        xtw.Formatting = System.Xml.Formatting.Indented;
        xd.Save(xtw);
        resultString = sw.ToString();
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return resultString;
    }

    /// <summary>
    /// Rimuove il tag xml dall'xml passato come parametro
    /// </summary>
    /// <param name="xml"></param>
    /// <returns></returns>
    public static string RemoveXmlDeclaration(string xml)
    {
      // Parses the string, removes declaration nodes among the document's top-level children, and
      // reserializes with InnerXml. Malformed input throws from LoadXml.
      string resultString = string.Empty;
      XmlDocument xdom = new XmlDocument();
      try
      {
        xdom.LoadXml(xml);
        // Only direct children of the document are scanned. A declaration can only be the first
        // child, so at most one node is removed.
        for (int j = 0; j < xdom.ChildNodes.Count; j++)
        {
          if (xdom.ChildNodes.Item(j).NodeType == XmlNodeType.XmlDeclaration)
          {
            xdom.RemoveChild(xdom.ChildNodes.Item(j));
          }
        }
        resultString = xdom.InnerXml;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return resultString;
    }

    /// <summary>
    /// Rimuove le processing instruction dall'xml passato come parametro
    /// </summary>
    /// <param name="xml"></param>
    /// <returns></returns>
    public static string RemoveProcessingInstructions(string xml)
    {
      // Uses the same scan as RemoveXmlDeclaration but targets processing instructions such as
      // xml-stylesheet. Only instructions directly under the document are examined; any inside
      // elements remain.
      string resultString = string.Empty;
      XmlDocument xdom = new XmlDocument();
      try
      {
        xdom.LoadXml(xml);
        for (int j = 0; j < xdom.ChildNodes.Count; j++)
        {
          if (xdom.ChildNodes.Item(j).NodeType == XmlNodeType.ProcessingInstruction)
          {
            xdom.RemoveChild(xdom.ChildNodes.Item(j));
          }
        }
        resultString = xdom.InnerXml;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return resultString;
    }

    #endregion

    //##################################################################################

    public static string SuperTrim(String inputString)
    {
      // Removes only the space character U+0020, wherever it occurs: " a b " becomes "ab". Tabs
      // and line breaks stay, and a null input throws.
      return inputString.Replace(" ", "");
    }

    public static string InterspaceAll(string inputString)
    {
      try
      {
        // Puts a space between each pair of characters. i starts at 1 and moves by 2 because every
        // insertion lengthens the string by one. For "abc": i=1 gives "a bc", i=3 gives "a b c",
        // and at i=5 the loop stops, so no trailing space is added. Empty and one-character
        // strings come back unchanged.
        int i = 1;
        while (i < inputString.Length)
        {
          inputString = inputString.Substring(0, i)
                      + " "
                      + inputString.Substring(i);
          i = i + 2;
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return inputString;
    }

    /// <summary>
    /// Funzione usata sulla ridefinizione della numerazione delle impegnative trasposte
    /// </summary>
    /// <param name="numDigits"></param>
    /// <returns></returns>
    public static string GetNumericalId(int numDigits)
    {
      // Builds numDigits decimal digits, each from one random byte reduced modulo 10; for example,
      // byte 237 gives digit 7. Leading zeros are kept because the result is a string, and zero or
      // negative numDigits returns "".
      string resultString = string.Empty;
      try
      {
        for (int i = 0; i < numDigits; i++)
        {
          byte[] _bytes = new byte[1];

          var rng = new RNGCryptoServiceProvider();
          rng.GetBytes(_bytes);

          var rndNumber = Convert.ToInt32(_bytes[0]);
          resultString += (rndNumber % 10).ToString();
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return resultString;
    }

    /// <summary>
    /// A single instance created at class initialization and used by every GetId call, so rapid
    /// successive calls draw from one sequence instead of new instances seeded alike.
    /// </summary>
    private static Random rd = new Random();
    public static string GetId(int stringLength, bool onlyDigit = false, bool onlyAlpha = false, bool onlyUpperCase = false)
    {
      const string baseAlpha = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
      const string baseNum = "0123456789";
      // onlyDigit overrides the other flags. Otherwise onlyAlpha selects letters only, and
      // onlyUpperCase drops lower case in both the letters-only and the mixed alphabets. For
      // example, onlyUpperCase alone gives A-Z plus 0-9 (36 symbols), and no flags give 62
      // symbols.
      string chars = onlyDigit ?
                            baseNum : onlyAlpha ?
                                        onlyUpperCase ?
                                            baseAlpha : baseAlpha + baseAlpha.ToLower() :
                                                onlyUpperCase ? baseAlpha + baseNum : baseAlpha + baseAlpha.ToLower() + baseNum;
      char[] stringChars = new char[stringLength];

      for (int i = 0; i < stringLength; i++)
      {
        // The upper bound of Next is exclusive, so every index falls inside chars. A stringLength
        // of 0 yields "", and a negative length throws when the array is allocated.
        stringChars[i] = chars[rd.Next(0, chars.Length)];
      }

      return new String(stringChars);
    }

    /// <summary>
    /// In qualche occasione ricevo stringhe di lunghezza 32 che sono però già esadecimali (per cui non devo fare nessuna tostpre)
    /// </summary>
    /// <param name="inputString"></param>
    /// <param name="lengthPreHex"></param>
    /// <returns></returns>
    public static string ConvertToHexIfNeeded(string inputString, int lengthPreHex)
    {
      // Converts only when the length equals lengthPreHex exactly; any other length is returned
      // unchanged. Equals compares the two boxed ints by value, and a null input throws on Length.
      return Equals(inputString.Length, lengthPreHex) ? Eu.Teltaza.MilleCommons.Beans.Beans.GenericExtensionMethods.StringToHex(inputString) : inputString;
    }

    /// <summary>
    /// Check if a string is in Base64
    /// Source http://stackoverflow.com/questions/5417070/c-sharp-test-if-a-string-is-base64-or-plain-ascii
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static bool IsBase64String(string s)
    {
      // Trims first, then requires a length that is a multiple of 4 and only base64 characters
      // followed by up to three '='. "YWJj" passes, "YWJ" fails on length, and an empty string
      // passes because 0 is a multiple of 4 and the pattern allows zero characters.
      s = s.Trim();
      return (s.Length % 4 == 0) && Regex.IsMatch(s, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None);
    }

    /// <summary>
    /// Metodo pensato per verificare i parametri restituiti dai vari globalGet di SylenorGlobalService
    /// </summary>
    /// <param name="stringToFind"></param>
    /// <param name="delimitedString"></param>
    /// <param name="delimiter"></param>
    /// <returns></returns>
    public static bool IsInDelimitedString(string stringToFind, string delimitedString, string delimiter = "|")
    {
      // Wraps both strings in the delimiter so that only whole items match. With "|", finding "B"
      // in "A|B|C" searches for "|B|" in "|A|B|C|" and succeeds, while "B" in "A|BB" fails. Any
      // null or empty argument returns false, and IndexOf(string) compares using the current
      // culture.
      if (!string.IsNullOrEmpty(stringToFind) &&
        !string.IsNullOrEmpty(delimitedString) &&
        !string.IsNullOrEmpty(delimiter) &&
        (delimiter + delimitedString + delimiter).IndexOf((delimiter + stringToFind + delimiter)) >= 0)
        return true;
      else
        return false;
    }

    /// <summary>
    /// DecodeDate("2015-06-05","yyyy-MM-dd")
    /// </summary>
    /// <param name="date"></param>
    /// <param name="year"></param>
    /// <param name="month"></param>
    /// <param name="day"></param>
    /// <param name="inputFormat"></param>
    /// <returns></returns>
    public static bool DecodeDate(string date, out int year, out int month, out int day, string inputFormat = "yyyy-MM-dd")
    {
      // Extracts each part by position. yyyy, MM and dd are located in inputFormat ignoring case,
      // and the same offset and width are cut from date; with "dd/MM/yyyy", day comes from offset
      // 0, month from 3 and year from 6. Because case is ignored, "mm" also counts as a month
      // position. Only parseability is checked, not ranges.
      bool isAllGood = true;
      year = 0;
      month = 0;
      day = 0;

      // The lengths must match exactly, so a date with single-digit month or day is rejected for
      // "yyyy-MM-dd" rather than misread. A null date throws here.
      if (date.Length != inputFormat.Length)
      {
        return false;
      }
      else
      {
        if (inputFormat.IndexOf("yyyy", 0, StringComparison.OrdinalIgnoreCase) >= 0)
        {
          string yearS = date.Substring(inputFormat.IndexOf("yyyy", 0, StringComparison.OrdinalIgnoreCase), 4);
          // The && short-circuits: once one part fails, the later TryParse calls are skipped and
          // their out values stay 0. int.TryParse accepts a leading sign or surrounding
          // whitespace, so " 5" is read as 5.
          isAllGood = isAllGood && int.TryParse(yearS, out year);
        }
        if (inputFormat.IndexOf("MM", 0, StringComparison.OrdinalIgnoreCase) >= 0)
        {
          string monthS = date.Substring(inputFormat.IndexOf("MM", 0, StringComparison.OrdinalIgnoreCase), 2);
          isAllGood = isAllGood && int.TryParse(monthS, out month);
        }
        if (inputFormat.IndexOf("dd", 0, StringComparison.OrdinalIgnoreCase) >= 0)
        {
          string dayS = date.Substring(inputFormat.IndexOf("dd", 0, StringComparison.OrdinalIgnoreCase), 2);
          isAllGood = isAllGood && int.TryParse(dayS, out day);
        }
        return isAllGood;
      }
    }

    /// <summary>
    /// Checks the year range, then the month (1 to 12), then the day against DaysInMonth. This
    /// order matters because DaysInMonth throws for an out-of-range year or month. Day 29 of
    /// February passes only in leap years.
    /// </summary>
    public static bool IsValidDate(int year, int month, int day)
    {
      if (year < DateTime.MinValue.Year || year > DateTime.MaxValue.Year)
        return false;
      else if (month < 1 || month > 12)
        return false;
      else if (day < 1 || day > DateTime.DaysInMonth(year, month))
        return false;
      else
        return true;
    }

    /// <summary>
    /// IsDate("20150605","yyyyMMdd")
    /// </summary>
    /// <param name="date"></param>
    /// <param name="inputFormat"></param>
    /// <returns></returns>
    public static bool IsDate(string date, string inputFormat = "yyyy-MM-dd")
    {
      // With a null provider, the current culture applies, so '/' and ':' in the format match that
      // culture's separators. Any exception is mapped to false.
      try
      {
        DateTime dt;
        return DateTime.TryParseExact(date, inputFormat, null, System.Globalization.DateTimeStyles.None, out dt);
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// format could be eg. "yyyy-MM-dd" 
    /// https://msdn.microsoft.com/it-it/library/8kb3ddd4(v=vs.110).aspx
    /// </summary>
    /// <param name="date"></param>
    /// <param name="format"></param>
    /// <returns></returns>
    public static string DateFormat(string date, string inputFormat, string outputFormat = "yyyy-MM-dd")
    {
      // Returns "" for null, empty, or the exact placeholder "-  -", and returns the literal "ERR"
      // when the input does not parse with inputFormat. Callers must test for "ERR", since it is a
      // non-empty string that looks like a result.
      try
      {
        if (string.IsNullOrEmpty(date) || date.Equals("-  -"))
        { //-  - viene restituito da getDateNascitaSingoloPaziente quando la data di nascita non è valida
          return string.Empty;
        }

        DateTime dt;
        if (DateTime.TryParseExact(date, inputFormat, null, System.Globalization.DateTimeStyles.None, out dt))
        {
          return dt.ToString(outputFormat);
        }
        else
        {
          return "ERR";
        }
      }
      catch (Exception)
      {
        return "ERR";
      }
    }

    /// <summary>
    /// Reads the Path value of an App Paths registration under HKLM and keeps it only if it names
    /// an existing directory. Otherwise, including after any registry exception, the application
    /// base directory is returned, so the result is never null.
    /// </summary>
    public static string GetSylenorDir()
    {
      string retVal = null;
      try
      {
        var sylenorKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\SYLENOR.EXE";
        RegistryKey sylenorKey = Registry.LocalMachine.OpenSubKey(sylenorKeyPath);

        if (sylenorKey != null)
        {
          //è 64bit, leggo dal key "Path"
          string sylenorPath = (string)sylenorKey.GetValue("Path");

          if (!string.IsNullOrWhiteSpace(sylenorPath))
          {
            // Keeps only the part before the first ';': a value "dirA;dirB" yields "dirA".
            retVal = sylenorPath.Contains(";") ? sylenorPath.Substring(0, sylenorPath.IndexOf(";")) : sylenorPath;
          }
        }

        if (!string.IsNullOrWhiteSpace(retVal))
        {
          if (!Directory.Exists(retVal))
            retVal = null;
        }
      }
      catch (Exception)
      {

      }

      try
      {
        // The second try only rethrows, so the base directory is the sole fallback whenever the
        // registry lookup gave nothing usable.
        if (string.IsNullOrEmpty(retVal))
          retVal = AppDomain.CurrentDomain.BaseDirectory;

      }
      catch (Exception)
      {
        throw;
      }

      return retVal;
    }

    /// <summary>
    /// With bGetUniqueFilename, GetUniqueFilename creates the folder and picks a free name.
    /// Otherwise the folder is created here and an existing file at filename is overwritten.
    /// </summary>
    public static void SaveXml(string xml, string filename, bool bGetUniqueFilename)
    {

      try
      {
        if (bGetUniqueFilename)
        {
          filename = GetUniqueFilename(filename);
        }
        else
        {
          FileInfo fi = new FileInfo(filename);
          fi.Directory.Create();
        }

        // Non-empty text is parsed and written with XmlDocument.Save, which may reformat
        // whitespace and writes the encoding named in the declaration, or UTF-8 if there is none.
        // Malformed non-empty XML therefore throws before anything is written.
        if (!string.IsNullOrEmpty(xml))
        {
          XmlDocument newXmlDoc = new XmlDocument();
          newXmlDoc.LoadXml(xml);
          newXmlDoc.Save(filename);
        }
        else
        {
          // Null or empty text produces an empty file through StreamWriter, which creates or
          // truncates it.
          StreamWriter streamWriter = new StreamWriter(filename);
          streamWriter.Write(xml);
          streamWriter.Close();
        }

      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Builds a multipart/mixed MimeMessage with a single part declared as base64, names that part,
    /// sets base64MimeMessage as its text, and returns the stored body built by StoreBody.
    /// </summary>
    public static string MimeEncode(string base64MimeMessage, string contentType, string filename ="", string ext="")
    {
      MimeMessage mimeMessage = new MimeMessage();
      mimeMessage.Setversion();
      mimeMessage.SetContentType("multipart/mixed");
      mimeMessage.SetBoundary(null);

      MimeBody mimePart = mimeMessage.CreatePart();

      mimePart.SetTransferEncoding("base64");

      if (!string.IsNullOrWhiteSpace(contentType))
      {
        mimePart.SetContentType(contentType);
        // An explicit ext wins. Otherwise the exact combined type
        // "application/pdf+text/x-cda-r2+xml", compared with spaces removed, maps to ".pdf" before
        // the generic xml test could turn it into ".xml". Then xml, pdf, json, rtf and text/plain
        // are tested in that order without regard to case. For example, "application/json" gives
        // ".json", and an unmatched type gives no extension.
        ext = !string.IsNullOrWhiteSpace(ext) ? ext : contentType.Replace(" ", "").Equals("application/pdf+text/x-cda-r2+xml") ? ".pdf" : contentType.ToLower().Contains("xml") ? ".xml" : contentType.ToLower().Contains("pdf") ? ".pdf" : contentType.ToLower().Contains("json") ? ".json" : contentType.ToLower().Contains("rtf") ? ".rtf" : contentType.ToLower().Contains("text/plain") ? ".txt" : string.Empty;
      }

      // With no filename, the name becomes a new GUID plus ext. With an empty contentType and no
      // ext, that name has no extension.
      filename = !string.IsNullOrWhiteSpace(filename) ? filename : Guid.NewGuid().ToString() + ext;
      mimePart.SetName(filename);

      mimePart.SetText(base64MimeMessage);

      StringBuilder strBody = new StringBuilder();
      mimeMessage.StoreBody(strBody);

      return strBody.ToString();
    }

    /// <summary>
    /// Creates the target folder, then, while the candidate exists, appends _1, _2 and so on before
    /// the extension. With report.xml and report_1.xml present, it returns report_2.xml in the same
    /// folder; if filename is free, it is returned unchanged.
    /// </summary>
    public static string GetUniqueFilename(string filename)
    {
      string retFilename = null;
      try
      {

        retFilename = filename;
        FileInfo fi = new FileInfo(filename);
        fi.Directory.Create();
        int fn = 0;
        while (File.Exists(retFilename))
        {
          fn++;
          retFilename = fi.DirectoryName + @"\" + Path.GetFileNameWithoutExtension(filename) + "_" + fn.ToString() + Path.GetExtension(filename);
        }

      }
      catch (Exception ex)
      {
        throw ex;
      }
      return retFilename;
    }

    /// <summary>
    /// RECUPERA IL VALORE DAL DIZIONARIO, NULL SE LA CHIAVE NON E' PRESENTE
    /// </summary>
    /// <param name="parameters"></param>
    /// <param name="key"></param>
    /// <returns></returns>
    public static object GetParameter(Dictionary<string, object> parameters, string key)
    {
      // Returns null both for a missing key and for a key stored with a null value. A null
      // dictionary or key throws.
      if (parameters.ContainsKey(key))
      {
        return parameters[key];
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Inserts or overwrites. The result is the same as the indexer setter parameters[key] = value,
    /// which also adds missing keys.
    /// </summary>
    public static void SetParameter(Dictionary<string, object> parameters, string key, object value)
    {
      if (parameters.ContainsKey(key))
      {
        parameters[key] = value;
      }
      else
      {
        parameters.Add(key, value);
      }
    }

    /// <summary>
    /// The body is empty: a call returns at once with no effect.
    /// </summary>
    public static void Nop()
    {
      //nop
    }

    /// <summary>
    /// Finds Body under Envelope using the namespace of the root element's own prefix, so any
    /// prefix and either SOAP envelope namespace match. It returns the first child of Body as a
    /// separate document, or null when Body is missing or empty. The query uses only the "prefix"
    /// mapping, not the four fixed registrations above it.
    /// </summary>
    public static XmlDocument GetSoapBody(XmlDocument xdSoap)
    {
      try
      {
        XmlNamespaceManager nsmgr = new XmlNamespaceManager(xdSoap.NameTable);
        nsmgr.AddNamespace("soapenv", "http://www.w3.org/2003/05/soap-envelope");
        nsmgr.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
        nsmgr.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
        nsmgr.AddNamespace("wsrf-bf", "http://docs.oasis-open.org/wsrf/bf-2");
        //recupero il namespace tramite l'alias ognora diverso
        string nsUrl = xdSoap.DocumentElement.GetNamespaceOfPrefix(xdSoap.DocumentElement.Prefix);
        nsmgr.AddNamespace("prefix", nsUrl);

        // The leading // searches for Envelope anywhere in the document, not only at the root.
        XmlNode xn = xdSoap.SelectSingleNode("//prefix:Envelope/prefix:Body", nsmgr);

        //nessun contenuto nel body, restituisco null
        if (xn == null)
        {
          return null;
        }

        int i = xn.ChildNodes.Count;
        //nessun contenuto nel body, restituisco null
        if (i == 0)
        {
          return null;
        }

        // Only the first child of Body is kept; any later siblings are dropped.
        XmlNode xnod = xn.ChildNodes.Item(0);
        //nessun contenuto nel body, restituisco null
        if (xnod == null)
        {
          return null;
        }
        XmlDocument returnXdom = new XmlDocument();
        // Reloading from OuterXml copies the node into an independent document, so changes to the
        // result do not touch xdSoap.
        returnXdom.LoadXml(xnod.OuterXml);

        return returnXdom;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Parses the SOAP text and returns "" when there is no body content. Otherwise it returns the
    /// extracted payload's OuterXml, falling back to InnerXml only if OuterXml is empty.
    /// </summary>
    public static string GetSoapBody(string xmlSoap)
    {
      string resultString = string.Empty;
      XmlDocument xdom = new XmlDocument();
      try
      {
        xdom.LoadXml(xmlSoap);

        XmlDocument bodyXdom = GetSoapBody(xdom);

        //in caso di xml di soap con <ns0:Body><doc/></ns0:Body> mi viene restituito còa parte <doc/>
        resultString = bodyXdom == null ? string.Empty : !bodyXdom.OuterXml.Equals(string.Empty) ? bodyXdom.OuterXml : bodyXdom.InnerXml;
      }
      catch (Exception ex)
      {
        throw ex;
      }
      return resultString;
    }

    /// <summary>
    /// E da js array type se passiamo varArray. il ^ è dato dal js che accoda "_0" alla fine della var "prop" (proprietà del campo)
    /// es: prop="titolarita"
    /// SylenorGlobal.GetArrayFromObject<string>(document.forms["jsform"].elements[prop + "^"]);
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="varArray"></param>
    /// <returns></returns>
    public static List<T> GetListFromObject<T>(object varArray)
    {
      // Reads any object that exposes a Length property and a GetValue(int) method, such as a
      // System.Array, through late-bound InvokeMember calls. null and DBNull give null. A type
      // lacking either member makes InvokeMember throw.
      if (varArray == null || varArray is DBNull)
        return null;

      Type objectType = varArray.GetType();

      int arrayLen = (int)objectType.InvokeMember(
          "Length",
          BindingFlags.GetProperty,
          null, varArray, null);

      List<T> list = new List<T>();
      for (int i = 0; i < arrayLen; i++)
      {
        object result = objectType.InvokeMember(
            "GetValue",
            BindingFlags.InvokeMethod,
            null, varArray, new object[] { i });
        // Each element is cast or unboxed to T, so a mismatched element type throws
        // InvalidCastException; for example, a boxed int cannot be read as long here.
        list.Add((T)result);
      }

      return list;
    }

    public static T[] GetArrayFromObject<T>(object varArray)
    {
      // Applies the same null and DBNull rule, then copies the list into an array.
      if (varArray == null || varArray is DBNull)
        return null;
      return GetListFromObject<T>(varArray).ToArray<T>();
    }

    /// <summary>
    /// Tabella riportata qui per comodità (implementare se serve):
    /// http://it.wikipedia.org/wiki/Nomenclatura_delle_unit%C3%A0_territoriali_per_la_statistica#Italia
    /// </summary>
    /// <param name="regionCode"></param>
    /// <returns></returns>
    public static string GetRegionNameFromRegionCode(string regionCode)
    {
      // Maps the listed three-digit codes to upper-case names and returns "" for anything else.
      // That includes null, since a switch on a null string matches no case, and codes without
      // leading zeros such as "30".
      string retVal = string.Empty;
      switch (regionCode)
      {
        case "010":
          retVal = "PIEMONTE";
          break;
        case "020":
          retVal = "VALLE D'AOSTA";
          break;
        case "030":
          retVal = "LOMBARDIA";
          break;
        case "041":
          retVal = "BOLZANO";
          break;
        case "042":
          retVal = "TRENTO";
          break;
        case "050":
          retVal = "VENETO";
          break;
        case "060":
          retVal = "FRIULI VENEZIA GIULIA";
          break;
        case "070":
          retVal = "LIGURIA";
          break;
        case "080":
          retVal = "EMILIA ROMAGNA";
          break;
        case "090":
          retVal = "TOSCANA";
          break;
        case "100":
          retVal = "UMBRIA";
          break;
        case "110":
          retVal = "MARCHE";
          break;
        case "120":
          retVal = "LAZIO";
          break;
        case "130":
          retVal = "ABRUZZO";
          break;
        case "140":
          retVal = "MOLISE";
          break;
        case "150":
          retVal = "CAMPANIA";
          break;
        case "160":
          retVal = "PUGLIA";
          break;
        case "170":
          retVal = "BASILICATA";
          break;
        case "180":
          retVal = "CALABRIA";
          break;
        case "190":
          retVal = "SICILIA";
          break;
        case "200":
          retVal = "SARDEGNA";
          break;
      }
      return retVal;
    }

    /// <summary>
    /// La required non accetta un contorollo con numbers
    /// es: "require('FVG,SISS,SOLE,VALLEDAOSTA,PD_ULSS16,BOLZANO,APSS', 'require_plugins')"
    /// Il plugin 'catalogue_control.inc.php' ha gia in locale i miei parametriCustomizzabili[]
    /// passo come parametro il regioneCode es. "030"
    /// </summary>
    /// <param name="regionCode"></param>
    /// <returns></returns>
    public static string GetRegionNameFromRegionCodeCatalogue(string regionCode)
    {
      // Differs from GetRegionNameFromRegionCode in three ways: several codes map to labels other
      // than the plain region name, the six-digit code "050116" is accepted as its own case, and
      // unknown codes return "ERROR" instead of "".
      switch (regionCode)
      {
        case "010":
          return "PIEMONTE";
        case "020":
          return "VALLEDAOSTA";
        case "030":
          return "SISS";
        case "041":
          return "BOLZANO";
        case "042":
          return "APSS";
        case "050":
          return "VENETO";
        // This is an exact match on the whole string; "050" alone still maps to the plain label
        // above.
        case "050116":
          return "PD_ULSS16";
        case "060":
          return "FVG";
        case "070":
          return "LIGURIA";
        case "080":
          return "SOLE";
        case "090":
          return "TOSCANA";
        case "100":
          return "UMBRIA";
        case "110":
          return "MARCHE";
        case "120":
          return "LAZIO";
        case "130":
          return "ABRUZZO";
        case "140":
          return "MOLISE";
        case "150":
          return "CAMPANIA";
        case "160":
          return "PUGLIA";
        case "170":
          return "BASILICATA";
        case "180":
          return "CALABRIA";
        case "190":
          return "SICILIA";
        case "200":
          return "SARDEGNA";
        default:
          return "ERROR";
      }
    }

    /// <summary>
    /// RESTITUISCE IL NOME DELLA REGIONE USATO NEGLI URL PARTENDO DAL CODICE REGIONE DI 3 CIFRE
    /// </summary>
    /// <param name="regionCode"></param>
    /// <returns></returns>
    public static string GetRegionUrlFromRegionCode(string regionCode)
    {
      // Starts from the plain region name and rewrites the three names that contain spaces or an
      // apostrophe; all other names pass through in upper case. For example, "080" becomes
      // EMILIA-ROMAGNA, "030" stays LOMBARDIA, and an unknown code gives "".
      string retVal = string.Empty;
      string regionName = GetRegionNameFromRegionCode(regionCode);
      switch (regionName.ToUpper())
      {
        case "FRIULI VENEZIA GIULIA":
          retVal = "FVG";
          break;
        case "EMILIA ROMAGNA":
          retVal = "EMILIA-ROMAGNA";
          break;
        case "VALLE D'AOSTA":
          retVal = "VALDAOSTA";
          break;
        default:
          retVal = regionName.ToUpper();
          break;
      }
      return retVal;
    }

    /// <summary>
    /// Verifica se l'indirizzo email è valido
    /// </summary>
    /// <returns>Vuoto se era tutto OK, altrimenti specifice in caso di errore</returns>
    public static string VerifyEmailAddress(string email)
    {
      // Validity comes entirely from EmailAddress.IsValid. The result follows the convention of
      // the Verify methods: an empty string means valid, otherwise the message is meant for
      // display.
      EmailAddress ea = new EmailAddress(email);
      return ea.IsValid ? string.Empty : "Indirizzo email non valido";
    }

    /// <summary>
    /// Verifica se l'indirizzo PEC è valido
    /// </summary>
    /// <returns>Vuoto se era tutto OK, altrimenti specifice in caso di errore</returns>
    public static string VerifyPecAddress(string pec)
    {
      EmailAddress ea = new EmailAddress(pec);
      return ea.IsValid ? string.Empty : "Indirizzo PEC non valido";
    }

    /// <summary>
    /// Rimuove gli spazi ed il +, verifica se i restanti numeri sono tutti validi
    /// </summary>
    /// <returns>Vuoto se era tutto OK, altrimenti specifice in caso di errore</returns>
    public static string VerifyMobileNumber(string smsNumber)
    {
      // Strips spaces and every '+', not only a leading one, then collects each failing rule as a
      // line ending in CRLF and trims the final line break. For example, "0123" fails both the
      // length rule and the single-zero rule and returns two lines, while "0012345678" passes.
      string retVal = string.Empty;
      string currentNumber = smsNumber.Replace(" ", "").Replace("+", "");

      if (!GenericUtils.IsNumeric(currentNumber))
      {
        retVal += "Il numero di cellulare deve contenere solo numeri\r\n";
      }
      if (currentNumber.Length < 6)
      {
        retVal += "Il numero di cellulare deve contenere almeno 6 numeri\r\n";
      }
      // A leading "00" is allowed, but a lone leading 0 is rejected: "012345678" fails this rule.
      if (currentNumber.StartsWith("0") && !currentNumber.StartsWith("00"))
      {
        retVal += "Il numero di cellulare non deve iniziare con un solo zero\r\n";
      }

      return retVal.TrimEnd(new char[] { '\r', '\n' });
    }

    /// <summary>
    /// Rimuove gli spazi ed il +, verifica se i restanti numeri sono tutti validi
    /// </summary>
    /// <returns>Vuoto se era tutto OK, altrimenti specifice in caso di errore</returns>
    public static string VerifyPhoneNumber(string smsNumber)
    {
      // Applies the same normalization, digit and length checks as VerifyMobileNumber but without
      // the leading-zero rule, so "0123456" passes.
      string retVal = string.Empty;
      string currentNumber = smsNumber.Replace(" ", "").Replace("+", "");

      if (!GenericUtils.IsNumeric(currentNumber))
      {
        retVal += "Il numero di telefono fisso deve contenere solo numeri\r\n";
      }
      if (currentNumber.Length < 6)
      {
        retVal += "Il numero di telefono fisso deve contenere almeno 6 numeri\r\n";
      }

      return retVal.TrimEnd(new char[] { '\r', '\n' });
    }

    /// <summary>
    /// Verifica il contatto a seconda del tipo
    /// </summary>
    /// <param name="contactAddress"></param>
    /// <param name="contactAddressType"></param>
    /// <returns></returns>
    public static bool IsValid(string contactAddress, ContactAddressType contactAddressType, out string errMsg, out string infoMsg)
    {
      // Dispatches on the type to the matching Verify method. UNK and any value outside the enum
      // take the default branch: errMsg stays empty, so the result is true, and infoMsg names the
      // type, for example "Tipo contatto non gestito (UNK)".
      errMsg = string.Empty;
      infoMsg = string.Empty;

      switch (contactAddressType)
      {
        case ContactAddressType.EMAIL:
          errMsg = Tools.VerifyEmailAddress(contactAddress);
          break;

        case ContactAddressType.PEC:
          errMsg = Tools.VerifyPecAddress(contactAddress);
          break;

        case ContactAddressType.TELEFONO_CELLULARE:
          errMsg = Tools.VerifyMobileNumber(contactAddress);
          break;

        case ContactAddressType.TELEFONO:
          errMsg = Tools.VerifyPhoneNumber(contactAddress);
          break;

        default:
          infoMsg = string.Format("Tipo contatto non gestito ({0})", contactAddressType);
          break;
      }

      // Success means the chosen verifier returned blank text; the messages themselves are handed
      // back through errMsg.
      return string.IsNullOrWhiteSpace(errMsg);
    }

    #region cifratura codici fiscali

    /// <summary>
    /// Metodo utilizzato da codega per crittografare il cf del medico per cambiare solo ap ad es. e da 
    /// codega per decrittografare in fifursl e passarlo alla ricetta gestita da qdcomplex
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    private static int ModForCipher(int a, int b)
    {
      // Bugfix: C# handling of modulo for negatives is wrong
      // C#: x = -7 % 5 = -2; Ruby: x = -7 % 5 = 3
      //http://stackoverflow.com/questions/1082917/mod-of-negative-number-is-melting-my-brain
      return ((a % b) + b) % b;
    }

    /// <summary>
    /// A Vigenère-style shift over 36 symbols, with the character '7' (code 55) as origin. Digits
    /// are first raised by 7 so that 0-9 land on 55..64, just below 'A' (65), which makes digits
    /// and letters one range of 36 values. Characters that are not letters or digits are copied
    /// through and do not advance the key.
    /// </summary>
    private static string Cipher(string input, string key, bool encipher)
    {
      string output = string.Empty;
      int nonAlphaCount = 0;

      // Input and key are upper-cased first, so lower-case input enciphers like upper case and the
      // output is always upper case.
      key = key.ToUpper();
      input = input.ToUpper();
      for (int i = 0; i < input.Length; i++)
      {
        // Gets the char value of "7"
        char base7 = Convert.ToChar("7");

        if (Char.IsLetter(input[i]) || Char.IsDigit(input[i]))
        {
          // The key position counts only alphanumeric characters: in "AB-C", the C uses key
          // position 2, not 3. An empty key makes the modulo throw DivideByZeroException.
          int keyIndex = (i - nonAlphaCount) % key.Length;
          // Key characters are offset from '7' without the digit raise, so key 'A' shifts by 10
          // and key '0' shifts by -7. Deciphering negates the shift.
          int k = key[keyIndex] - base7;
          k = encipher ? k : -k;
          char ch;

          if (Char.IsDigit(input[i]))
          {
            // Example: digit '5' (53) with key 'B' (shift 11) gives (53+7+11-55) mod 36 = 16, then
            // 16+55 = 71, which is 'G'. Deciphering 'G' as a letter gives (71-11-55) mod 36 = 5,
            // then 60, which the next step turns back into '5'.
            ch = (char)((ModForCipher(((input[i] + 7) + k) - base7, 36)) + base7);
          }
          else
          {
            ch = (char)((ModForCipher((input[i] + k) - base7, 36)) + base7);
          }

          // Results from 55 to 64 are the raised digit range, so subtracting 7 maps them back to
          // '0'..'9'. Letter results (65 to 90) are kept; for example, 'A' with key 'A' yields 75,
          // which is 'K'.
          if (ch < 'A')
            ch = (char)(ch - 7);

          output += ch;
        }
        else
        {
          output += input[i];
          nonAlphaCount++;
        }
      }
      return output;
    }

    /// <summary>
    /// Moves the seventh character to the front, replacing it with "1" when it is not a digit, and
    /// enciphers the rest with cfMedico as key. It then decodes the result and throws unless the
    /// original comes back. That check fails when the seventh character was not numeric or the
    /// input had lower-case letters. Input shorter than 7 characters throws at Substring.
    /// </summary>
    private string encodeCfPaziente(string cfPaziente, string cfMedico)
    {
      string encodedCfPaziente;

      // Gets the seventh character of cfPaziente
      string seventhChar = cfPaziente.Substring(6, 1);

      // If the string isn't a numeric make it be one so the string won't start with a non-numeric char
      if (!Utility.GenericUtils.IsNumeric(seventhChar))
        seventhChar = "1";

      // remove the seventh char
      encodedCfPaziente = cfPaziente.Remove(6, 1);

      // Enciphering after the removal keeps the key positions aligned with the text that
      // decodeCfPaziente deciphers.
      encodedCfPaziente = Encipher(encodedCfPaziente, cfMedico);

      // merge again seventhChar and (cfPaziente with removed char)
      encodedCfPaziente = seventhChar + encodedCfPaziente;

      // The round trip through decodeCfPaziente confirms that the encoded value can be reversed
      // with the same key before it is returned.
      string decodedCfPaziente = decodeCfPaziente(encodedCfPaziente, cfMedico);

      if (!decodedCfPaziente.Equals(cfPaziente))
      {
        throw new Exception("errore decifrando il codice fiscale");
      }

      return encodedCfPaziente;
    }

    /// <summary>
    /// Reverses encodeCfPaziente's layout. The first character is set aside, the rest is deciphered
    /// with the same key, and that character is reinserted at index 6, which needs at least 7 input
    /// characters.
    /// </summary>
    public static string decodeCfPaziente(string cfPaziente, string cfMedico)
    {
      string decodedCfPaziente;

      // extract the first char
      string firstChar = cfPaziente.Substring(0, 1);

      // get decisive part of CF
      decodedCfPaziente = cfPaziente.Remove(0, 1);

      decodedCfPaziente = Decipher(decodedCfPaziente, cfMedico);

      // merge surely-numeric first char with code fiscale
      decodedCfPaziente = decodedCfPaziente.Insert(6, firstChar);

      return decodedCfPaziente;
    }

    /// <summary>
    /// Decipher(Encipher(x, k), k) returns x upper-cased when x holds ASCII letters and digits,
    /// because the two calls apply opposite shifts over the same key positions.
    /// </summary>
    public static string Encipher(string input, string key)
    {
      return Cipher(input, key, true);
    }

    public static string Decipher(string input, string key)
    {
      return Cipher(input, key, false);
    }
    #endregion

    #region gestione window
    #region win32_user32

    // Find a Window
    [DllImport("User32.dll")]
    public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    // Activate or Bring to Foreground
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool BringWindowToTop(IntPtr hWnd);
    /// <summary>
    /// nCmdShow takes the Win32 SW_* values. The bool result reports whether the window was visible
    /// before the call, not success.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    // Set Focus
    [DllImport("user32.dll")]
    public static extern IntPtr SetFocus(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    static extern bool ShowWindowAsync(IntPtr windowHandle, int nCmdShow);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    #endregion

    /// <summary>
    /// Tries the titles in the given order and returns the first top-level window whose title
    /// matches; a null class name matches any class. Returns IntPtr.Zero when nothing matches or no
    /// names are given.
    /// </summary>
    public static IntPtr WindowGetFirstHandleByName(params string[] windowNames)
    {
      IntPtr handle = IntPtr.Zero;

      foreach (var windowName in windowNames)
      {
        // The assignment inside the condition keeps the found handle for the return after break.
        if ((handle = FindWindow(null, windowName)) != IntPtr.Zero)
        {
          break;
        }
      }

      return handle;
    }

    /// <summary>
    /// Wraps the first matching window in a UI Automation element, or returns null when no title
    /// matched.
    /// </summary>
    public static AutomationElement WindowGetFirstByName(params string[] windowNames)
    {
      var win32Handle = WindowGetFirstHandleByName(windowNames);
      IntPtr handle = win32Handle;

      return win32Handle != IntPtr.Zero ? AutomationElement.FromHandle(handle) : null;
    }

    /// <summary>
    /// The insert-after handle 1 is HWND_BOTTOM. With these flags, the window moves to the bottom
    /// of the z-order without being resized, moved or activated.
    /// </summary>
    public static void WindowSendToBack(IntPtr hWnd)
    {
      const uint SWP_NOSIZE = 0x0001;
      const uint SWP_NOMOVE = 0x0002;
      const uint SWP_NOACTIVATE = 0x0010;

      SetWindowPos(hWnd, new IntPtr(1), 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }
    #endregion

    /// <summary>
    /// Raises the window in the z-order through BringWindowToTop; its bool result is discarded.
    /// </summary>
    public static void WindowBringToFront(IntPtr hWnd)
    {
      BringWindowToTop(hWnd);
    }

    public static int IndexOfSequence(byte[] buffer, byte[] pattern)
    {
      return IndexOfSequence(buffer, pattern, 0);
    }

    /// <summary>
    /// Jumps to each occurrence of the first pattern byte with Array.IndexOf, stops once fewer
    /// bytes remain than the pattern needs, and compares a copied segment. For buffer {1,2,1,2,3}
    /// and pattern {2,3}, the candidate at 1 fails and the one at 3 matches, so the result is 3.
    /// Returns -1 if there is no match; an empty pattern throws at pattern[0].
    /// </summary>
    public static int IndexOfSequence(byte[] buffer, byte[] pattern, int startIndex)
    {
      int i = -1;
      int index = Array.IndexOf<byte>(buffer, pattern[0], startIndex);
      while (index >= 0 && index <= buffer.Length - pattern.Length)
      {
        byte[] segment = new byte[pattern.Length];
        Buffer.BlockCopy(buffer, index, segment, 0, pattern.Length);
        if (ByteArrayCompare(pattern, segment))
        {
          i = index;
          break;
        }
        // Resuming one byte past the failed candidate means overlapping occurrences are still
        // found.
        index = Array.IndexOf<byte>(buffer, pattern[0], ++index);
      }
      return i;
    }

    //https://stackoverflow.com/questions/43289/comparing-two-byte-arrays-in-net/1300999#1300999
    public static bool ByteArrayCompare(byte[] a1, byte[] a2)
    {
      // Checks the length, then compares byte by byte. Two empty arrays are equal, and null
      // arguments throw.
      if (a1.Length != a2.Length) return false;
      for (int i = 0; i < a1.Length; i++)
        if (a1[i] != a2[i])
          return false;
      return true;
    }

    #region cloud lantevex
    /// <summary>
    /// Returns null when no server is given. Otherwise the proxy bypasses local addresses (second
    /// argument true) and uses explicit credentials only when both username and password are set,
    /// falling back to default credentials.
    /// </summary>
    private static System.Net.WebProxy SetWebProxy(string proxyServer, string proxyUsername, string proxyPassword)
    {
      System.Net.WebProxy webProxy = null;


      if (!string.IsNullOrEmpty(proxyServer))
      {
        webProxy = new System.Net.WebProxy(proxyServer, true);

        if (!string.IsNullOrEmpty(proxyUsername) && !string.IsNullOrEmpty(proxyPassword))
        {
          webProxy.Credentials = new System.Net.NetworkCredential(proxyUsername, proxyPassword);
        }
        else
        {
          webProxy.UseDefaultCredentials = true;
        }

      }

      return webProxy;
    }

    /// <summary>
    /// Uses forcedUrl when given; otherwise it picks one of two fixed JSON endpoints depending on
    /// whether cmg is blank. It sends a GET with the key, the codicefiscale and the codmg query
    /// parameters, and copies selected fields of a flat JSON object into fixed keys.
    /// </summary>
    public static Dictionary<string, string> GetUserDataFromCloud(string cf, string cmg, string forcedUrl)
    {
      string urlLiveUpdateServer = !string.IsNullOrWhiteSpace(forcedUrl) ? forcedUrl :
        !string.IsNullOrWhiteSpace(cmg) ?
        "https://api.liveupdate.example/LiveUpdateController/json/anagrafica.json" :
        "https://api.liveupdate.example/LiveUpdateController/json/anagrafica2.json";

      // The 30000 ms timeout covers the whole request, after which the response carries no OK
      // status.
      var client = new RestClient(new RestClientOptions(urlLiveUpdateServer) { Timeout = TimeSpan.FromMilliseconds(30000) });

      var request = new RestRequest();
      request.Method = RestSharp.Method.Get;
      // The final true asks RestSharp to URL-encode the value placed in the query string.
      request.AddParameter("apikey", "API_KEY_PLACEHOLDER", ParameterType.QueryString, true);
      request.AddParameter("codicefiscale", cf, ParameterType.QueryString, true);
      request.AddParameter("codmg", cmg, ParameterType.QueryString, true);

      // Execute is synchronous and does not throw on network or HTTP errors. Failures show up as a
      // status other than OK, and the method then returns an empty dictionary.
      RestResponse response = client.Execute(request);

      Dictionary<string, string> user = new Dictionary<string, string>();

      if (response?.StatusCode == HttpStatusCode.OK)
      {
        Dictionary<string, string> userData = new Dictionary<string, string>();
        try
        {
          userData = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
        }
        catch (Exception)
        { 
        }

        if (userData != null && userData.Any())
        {
          // Response names are renamed to the keys callers read; for example, codMG becomes userid
          // and codAttivazioneMW becomes mw_attivazione. Add cannot collide because the dictionary
          // starts empty and the eight keys differ. A body that fails to deserialize leaves
          // userData as the empty map, so nothing is added.
          user.Add("ut_cf", userData.GetParameter("codiceFiscale"));
          user.Add("userid", userData.GetParameter("codMG"));
          user.Add("nomeuser", userData.GetParameter("nome"));
          user.Add("cognomeuser", userData.GetParameter("cognome"));
          user.Add("regione", userData.GetParameter("codReg"));
          user.Add("nascita", userData.GetParameter("dataNascita"));
          user.Add("mw_attivazione", userData.GetParameter("codAttivazioneMW"));
          user.Add("errore", userData.GetParameter("errore"));
        }
      }

      return user;
    }

    /// <summary>
    /// Follows the same request pattern with only the key and codicefiscale, and expects a JSON
    /// array of flat objects. Each object becomes one tuple in response order, and the list is
    /// empty on a non-OK status.
    /// </summary>
    public static List<(string addon, string desc, string integrazione, string activationCode, string scadenzaImpostata, string userCF, string error)> GetAddonListFromCloud(string cf, string forcedUrl)
    {
      string urlLiveUpdateServer = !string.IsNullOrWhiteSpace(forcedUrl) ? forcedUrl :
        "https://api.liveupdate.example/LiveUpdateController/json/listalicenze.json";

      var client = new RestClient(new RestClientOptions(urlLiveUpdateServer) { Timeout = TimeSpan.FromMilliseconds(30000) });

      var request = new RestRequest();
      request.Method = RestSharp.Method.Get;
      request.AddParameter("apikey", "API_KEY_PLACEHOLDER", ParameterType.QueryString, true);
      request.AddParameter("codicefiscale", cf, ParameterType.QueryString, true);

      RestResponse response = client.Execute(request);

      List<(string addon, string desc, string integrazione, string activationCode, string scadenzaImpostata, string userCF, string error)> userAddon = new List<(string addon, string desc, string integrazione, string activationCode, string scadenzaImpostata, string userCF, string error)>();

      if (response?.StatusCode == HttpStatusCode.OK)
      {
        // Unlike GetUserDataFromCloud, deserialization is not wrapped in try, so a body that is
        // not such an array throws a Json.NET exception to the caller.
        List<Dictionary<string, string>> deserializedUserAddonsList = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(response.Content);

        if (deserializedUserAddonsList != null && deserializedUserAddonsList.Any())
        {
          // userCF comes from the cf argument, not from the response. The expiry keeps its first
          // ten characters; ?. passes a null value through, but a non-null value shorter than ten
          // characters throws.
          deserializedUserAddonsList.ForEach(el => userAddon.Add((el.GetParameter("addon"), el.GetParameter("descrizione"), el.GetParameter("integrazione"), el.GetParameter("codiceAttivazione"), el.GetParameter("datascadenza")?.Substring(0, 10), cf, el.GetParameter("errore"))));
        }
      }

      return userAddon;
    }
    #endregion
  }
}
