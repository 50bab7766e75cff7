using System;
using System.Reflection;

namespace Beans.Abstract
{
    /// <summary>
    /// Access by name to the public properties of a queue bean, used by the DAOs to
    /// update a single column: the stored row is read, the named property copied and
    /// the whole row written back.
    /// </summary>
    public abstract class AbstractPropertyBean
    {
        public object GetPropertyValue(string propertyName)
        {
            return Proprieta(propertyName).GetValue(this, null);
        }

        /// <summary>
        /// A value of the property's type is assigned as is; a value of another type is
        /// converted (e.g. a text "5" to an int, or an int to an enum). null is
        /// assigned only to properties that accept it.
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
