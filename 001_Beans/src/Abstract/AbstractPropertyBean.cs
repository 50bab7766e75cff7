using System;
using System.Reflection;

namespace Beans.Abstract
{
    /// <summary>
    /// Accesso per nome alle proprietà pubbliche di un bean di coda, usato dai DAO per
    /// aggiornare una sola colonna: si legge la riga salvata, si copia la proprietà nominata e
    /// si riscrive tutto.
    /// </summary>
    public abstract class AbstractPropertyBean
    {
        public object GetPropertyValue(string propertyName)
        {
            return Proprieta(propertyName).GetValue(this, null);
        }

        /// <summary>
        /// Un valore del tipo della proprietà è assegnato com'è; un valore di altro tipo è
        /// convertito (per esempio un testo "5" in un int, o un int in un enum). null è
        /// assegnato solo a proprietà che lo ammettono.
        /// </summary>
        public void SetPropertyValue(string propertyName, object value)
        {
            PropertyInfo proprieta = Proprieta(propertyName);
            Type tipo = proprieta.PropertyType;
            Type tipoBase = Nullable.GetUnderlyingType(tipo) ?? tipo;

            object valore = value;
            if (value != null && !tipo.IsInstanceOfType(value))
            {
                if (tipoBase.IsEnum)
                {
                    valore = value is string ? Enum.Parse(tipoBase, (string)value) : Enum.ToObject(tipoBase, value);
                }
                else if (tipoBase == typeof(Guid))
                {
                    valore = new Guid(value.ToString());
                }
                else
                {
                    valore = Convert.ChangeType(value, tipoBase, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            else if (value == null && tipo.IsValueType && Nullable.GetUnderlyingType(tipo) == null)
            {
                throw new ArgumentNullException("value", string.Format("La proprietà {0} di {1} non ammette null", propertyName, GetType().Name));
            }
            proprieta.SetValue(this, valore, null);
        }

        private PropertyInfo Proprieta(string propertyName)
        {
            PropertyInfo proprieta = GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (proprieta == null)
            {
                throw new ArgumentException(string.Format("{0} non ha la proprietà {1}", GetType().Name, propertyName), "propertyName");
            }
            return proprieta;
        }
    }
}
