/*
 * Checks model objects against their table's column schema before insert. The schema is loaded
 * from MilleDbStorage using the class's simple name as the table name and is cached per instance
 * in _schemi. Each public property whose lower-cased name equals a column name is checked against
 * that column. A string longer than a positive column length is either truncated or rejected with
 * an exception, and a null in a non-nullable column throws. GetLenght uses the same cache to
 * return one column's declared length.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using Utility;

namespace MilleBridge.DBModel
{
    public class MilleModelLenght
    {
        /// <summary>
        /// Holds the cammpoError value from the last GetInsertableObject call that finished without
        /// throwing.
        /// </summary>
        private string _error;
        public string GetError 
        {
            get
            {
                return _error;
            }
        }

        private  ILog logger;
        private  MilleDbStorage storageDb;
        /// <summary>
        /// Schemas are keyed by Type.Name, so types with the same simple name in different
        /// namespaces share one entry. The cache fills lazily and is never cleared.
        /// </summary>
        private  Dictionary<String, List<Beans.SchemaField>> _schemi;
        public MilleModelLenght(DBConnectionParams conn)
        {
            logger = LogManager.GetLogger(typeof(MilleModelLenght));
            storageDb = new MilleDbStorage(conn);
            _schemi = new Dictionary<String, List<Beans.SchemaField>>();
        }
        /// <summary>
        /// Reuses the caller's storage instead of building a new MilleDbStorage; the schema cache
        /// still starts empty.
        /// </summary>
        public MilleModelLenght(MilleDbStorage storageDao)
        {
            logger = LogManager.GetLogger(typeof(MilleModelLenght));
            storageDb = storageDao;
            _schemi = new Dictionary<String, List<Beans.SchemaField>>();
        }

        /// <summary>
        /// Metodo che data una classe del modello (delle tabelle) ne confronta i valori con il loro schema
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objToInsert"></param>
        /// <param name="extractSubstring"></param>
        /// <returns></returns>
        public T GetInsertableObject<T>(T objToInsert, bool extractSubstring = true)
        {
            Type ClassType = typeof(T);
            List<Beans.SchemaField> schema = null;
            if (_schemi.ContainsKey(ClassType.Name))
            {
                schema = _schemi[ClassType.Name];
            }
            else
            {
                // On a cache miss the database is queried once, and the schema is stored for later
                // calls with the same type.
                schema = storageDb.GetTablesSchema(ClassType.Name);
                _schemi.Add(ClassType.Name, schema);
            }
            return GetInsertableObject<T>(objToInsert, extractSubstring, schema);
        }

        public T GetInsertableObject<T>(T objToInsert, bool extractSubstring, List<Beans.SchemaField> schemi)
        {
            // result is the same reference as objToInsert, so for class types the truncation below
            // changes the caller's object.
            T result = objToInsert;
            string cammpoError = "";
            Type ClassType = typeof(T);
            PropertyInfo[] propertys = ClassType.GetProperties();
            foreach (PropertyInfo propertyinfo in propertys)
            {
                // Only the property name is lower-cased before the exact comparison, so a schema
                // name containing capitals never matches.
                string campo = propertyinfo.Name.ToLower();
                foreach (Beans.SchemaField schema in schemi)
                {
                    if (schema.Name == campo)
                    {
                        object val = propertyinfo.GetValue(objToInsert, null);
                        if (propertyinfo.PropertyType == typeof(string)
                            && val != null)
                        {
                            string valoreConfrontare = val.ToString();
                            // Example: with schema.length 10 and a 12-character value, CheckLenght
                            // fails. With extractSubstring the value becomes its first 10
                            // characters; otherwise an exception naming the class and column is
                            // thrown.
                            if (!CheckLenght(schema.length, valoreConfrontare.Length))
                            {
                                if (extractSubstring)
                                {
                                    if (logger.IsDebugEnabled) { logger.Debug($"{ClassType.Name} {schema.Name} out of range: {valoreConfrontare}"); }
                                    propertyinfo.SetValue(result, valoreConfrontare.Substring(0, schema.length));
                                }
                                else
                                {
                                    cammpoError = campo;
                                    if (logger.IsDebugEnabled) { logger.Debug($"{ClassType.Name} {schema.Name} out of range"); }
                                    throw new Exception($"{ClassType.Name} {schema.Name} out of range");
                                }
                            }
                        }
                        // Both outcomes break, so only the first schema entry with this name is
                        // checked. A null value in a non-nullable column throws. A non-nullable
                        // value-type property is boxed by GetValue, is never null and passes.
                        if (schema.Nullable)
                        {
                            break;
                        }
                        if (!schema.Nullable && val != null)
                        {
                            break;
                        }
                        else
                        {
                            throw new Exception($"{schema.Name} is null");
                        }
                    }
                }
            }
			_error = cammpoError;
			return result;
        }

        /// <summary>
        /// A DbLenght of zero or below means no limit and passes. Otherwise the length must be at
        /// most DbLenght: 5 against 5 passes, 6 against 5 fails.
        /// </summary>
        private bool CheckLenght(int DbLenght, int lenght)
        {
            if (DbLenght > 0)
            {
                if (DbLenght >= lenght)
                {
                    return true;
                }
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the declared length of the column whose name equals columnName exactly, with
        /// case counting, or -1 when no schema entry has that name.
        /// </summary>
        public int GetLenght<T>(string columnName)
        {
            Type ClassType = typeof(T);
            List<Beans.SchemaField> schema = null;
            if (_schemi.ContainsKey(ClassType.Name))
            {
                schema = _schemi[ClassType.Name];
            }
            else
            {
                schema = storageDb.GetTablesSchema(ClassType.Name);
                _schemi.Add(ClassType.Name, schema);
            }

            PropertyInfo[] propertys = ClassType.GetProperties();
            foreach (PropertyInfo propertyinfo in propertys)
            {
                foreach (Beans.SchemaField myschema in schema)
                {
                    if (myschema.Name == columnName)
                    {
                        return myschema.length;
                    }
                }
            }

            return -1;
        }
    }
}
