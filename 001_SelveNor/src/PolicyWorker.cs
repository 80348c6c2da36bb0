namespace SelveNor
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Reflection;

    /// <summary>
    /// Copies the values of its provider (server response, custom lines, registry) onto the
    /// properties marked with <see cref="ServerConfigurableSettingAttribute"/>. A key that no
    /// provider holds leaves its property as it is.
    /// </summary>
    public class PolicyWorker : IPolicyWorker
    {
        private ISharedSettingsValueProvider provider;

        public ISharedSettingsValueProvider Settings
        {
            set { this.provider = value; }
        }

        public void UpdateSettingsFromPolicies(ISelveNorerviceRequestSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            var source = this.provider;
            foreach (var property in settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = (ServerConfigurableSettingAttribute)Attribute.GetCustomAttribute(property, typeof(ServerConfigurableSettingAttribute));
                if (attribute == null || !property.CanWrite)
                {
                    continue;
                }

                // The XPath is asked first, then the property name, as ValueKey.AllKeys gives them.
                var key = new ValueKey(property.Name, attribute.XPath);
                var found = source.GetValue(key);
                if (!found.HasValue)
                {
                    continue;
                }

                var value = ReadValue(source, key, found.Value, property, attribute) ?? GetDefaultValue(property, attribute);
                if (value == null)
                {
                    continue;
                }

                property.SetValue(settings, value, null);
                if (!string.IsNullOrEmpty(attribute.TrackIsEnforcedVarName))
                {
                    SetEnforcedFlag(settings, attribute.TrackIsEnforcedVarName);
                }
            }
        }

        /// <summary>
        /// Gives the provider's value (raw, as GetValue found it) converted to the property type,
        /// or null when it cannot be.
        /// </summary>
        private static object ReadValue(ISharedSettingsValueProvider source, ValueKey key, object raw, PropertyInfo property, ServerConfigurableSettingAttribute attribute)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (type == typeof(bool))
            {
                return source.GetValueBool(key).Value;
            }

            if (type == typeof(string[]))
            {
                var array = source.GetValueArray(key);
                if (array.HasValue)
                {
                    return array.Value;
                }

                // A plain text value is split, by default on commas and semicolons.
                var text = raw as string;
                var separators = attribute is ServerConfigurableStringArraySettingAttribute
                    ? ((ServerConfigurableStringArraySettingAttribute)attribute).ValueSeparators
                    : null;
                return text == null ? null : text.Split((separators ?? ",;").ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            if (type == typeof(string))
            {
                return raw == null ? null : Convert.ToString(raw, CultureInfo.InvariantCulture);
            }

            if (type.IsEnum)
            {
                var text = raw as string;
                try
                {
                    return text != null
                        ? Enum.Parse(type, text.Trim(), true)
                        : raw == null ? null : Enum.ToObject(type, Convert.ToInt32(raw, CultureInfo.InvariantCulture));
                }
                catch (ArgumentException)
                {
                    return null;
                }
            }

            var number = source.GetValueUInt32(key).Value;
            if (!number.HasValue)
            {
                return null;
            }

            var numeric = attribute as ServerConfigurableNumericSettingAttribute;
            double result = number.Value * (numeric == null ? 1d : numeric.Factor);

            // A value outside the allowed range takes the range's default, or the nearest bound
            // when it has none.
            var range = (AllowedRangeAttribute)Attribute.GetCustomAttribute(property, typeof(AllowedRangeAttribute));
            if (range != null)
            {
                if (result < range.Min || (range.Max > 0 && result > range.Max))
                {
                    result = range.DefaultValue != 0 ? range.DefaultValue : result < range.Min ? range.Min : range.Max;
                }
            }

            try
            {
                return Convert.ChangeType(Math.Round(result), type, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        private static object GetDefaultValue(PropertyInfo property, ServerConfigurableSettingAttribute attribute)
        {
            var value = attribute.DefaultValue;
            if (value == null)
            {
                var defaultAttribute = (DefaultValueAttribute)Attribute.GetCustomAttribute(property, typeof(DefaultValueAttribute));
                value = defaultAttribute == null ? null : defaultAttribute.Value;
            }

            if (value == null)
            {
                return null;
            }

            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Marks the value as enforced by policy in the private field the attribute names, which
        /// may be declared by a base class.
        /// </summary>
        private static void SetEnforcedFlag(object settings, string fieldName)
        {
            for (var type = settings.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    field.SetValue(settings, true);
                    return;
                }
            }
        }
    }
}
