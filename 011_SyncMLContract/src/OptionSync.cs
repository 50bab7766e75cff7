using System;

namespace SyncMLContract
{
    /// <summary>
    /// Options for one table in a system-table or catalogue exchange: the table name, the payload
    /// (base64 of deflated JSON lines, or "sql: " followed by base64 of an SQL script; when IsLocal
    /// is set it holds the path of a local file with that payload), whether the table is emptied
    /// first, and the WHERE/ORDER BY clauses used when reading it. The row type of the table is
    /// a DBModel class named by SetType; GetType() returns it.
    /// </summary>
    public class OptionSync
    {
        /// <summary>
        /// Namespace of the row classes; a type name without a namespace is looked up here.
        /// </summary>
        private const string DBMODEL_NAMESPACE = "MilleBridge.DBModel.";

        private string _typeName = null;
        private Type _type = null;

        public string TableName { get; set; }
        public string Base64Data { get; set; }
        public bool IsLocal { get; set; }
        public bool MustTruncate { get; set; }
        public string WhereCondition { get; set; }
        public string OrderCondition { get; set; }

        /// <summary>
        /// Sets the row type by class name, e.g. "tab_acc_ctlg" for MilleBridge.DBModel.tab_acc_ctlg,
        /// or a full type name. The name is resolved when GetType() is called.
        /// </summary>
        public void SetType(string typeName)
        {
            _typeName = typeName;
            _type = null;
        }

        /// <summary>
        /// The row type of the table: the class named by SetType or, when none was set, the
        /// DBModel class named like the table. Throws when no such class exists.
        /// </summary>
        public new Type GetType()
        {
            if (_type == null)
            {
                string name = string.IsNullOrEmpty(_typeName) ? TableName : _typeName;
                if (string.IsNullOrEmpty(name))
                    throw new InvalidOperationException("OptionSync: nessun tipo impostato per la tabella");

                string fullName = name.Contains(".") ? name : DBMODEL_NAMESPACE + name;
                _type = Type.GetType(fullName, false);
                if (_type == null)
                    throw new TypeLoadException("OptionSync: tipo " + fullName + " non trovato per la tabella " + TableName);
            }
            return _type;
        }
    }
}
