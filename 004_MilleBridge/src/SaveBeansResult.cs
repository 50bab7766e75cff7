/*
 * Result holders for saving rows. SaveBeanResult reports one row, while SaveBeansResult totals
 * many rows and keeps a BeanError list pairing each failed DataRow with its message. TableName is
 * a public field rather than a property in both.
 */
using System.Collections.Generic;
using System.Data;

namespace MilleBridge
{
    public class SaveBeanResult
    {
        public int RowProcessed { get; set; }

        public int RowAffected { get; set; }

        public DataRow Row { get; set; }

        public string ErrorMessage { get; set;  }

        public string TableName;
    }

    public class BeanError
    {
        public string ErrorMessage { get; set; }

        public DataRow Row { get; set; }
    }

    public class SaveBeansResult
    {

        public int RowsProcessed { get; set; }

        public int RowsAffected { get; set; }

        public List<BeanError> BeansError { get; set; }

        public string TableName;
    }
}
