/*
 * Gives the metadata parameter classes a shared custom parameter dictionary and helpers to fill
 * it. Derived Create methods read known keys with GetValueAsString and hand the rest to
 * SetCustomParameters. Callers then read the extras back through the typed getters on
 * CustomParametersDictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.Services
{
    [Serializable]
    public abstract class MetadataParametersBase
    {
        protected MetadataParametersBase()
        {
            CustomParameters = new CustomParametersDictionary();
        }

        public CustomParametersDictionary CustomParameters { get; private set; }

        protected void SetCustomParameters(IDictionary<string, object> parameters, List<string> ignoreList)
        {
            foreach (var entry in parameters)
            {
                if (!ignoreList.Contains(entry.Key))
                {
                    // Add throws if the key is already present, so calling SetCustomParameters
                    // twice on one instance with overlapping keys fails.
                    CustomParameters.Add(entry.Key, entry.Value);
                }
            }
        }

        protected static string GetValueAsString(IDictionary<string, object> parameters, string key, string defaultValue)
        {
            // A missing key and a key holding null both yield defaultValue; otherwise the value's
            // ToString is used, so the integer 5 becomes "5".
            if (!parameters.ContainsKey(key) || parameters[key] == null)
            {
                return defaultValue;
            }

            return parameters[key].ToString();
        }
    }

    [Serializable]
    public class CustomParametersDictionary : Dictionary<string, object>
    {

        public CustomParametersDictionary()
        {
        }

        /// <summary>
        /// This constructor lets runtime serialization rebuild this serializable dictionary
        /// subclass through Dictionary's own deserialization.
        /// </summary>
        public CustomParametersDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Unlike the inherited TryGetValue, this overload returns the value as a string. It
        /// returns true for a present key even when the value is null, leaving keyValue null.
        /// </summary>
        public bool TryGetValue(string key, out string keyValue)
        {
            keyValue = null;
            var containsKey = ContainsKey(key);
            if (containsKey)
            {
                var obj = this[key];
                if (obj != null)
                {
                    keyValue = obj is string ? (obj as string) : obj.ToString();
                }
            }

            return containsKey;
        }

        public string GetStringValue(string key, string defaultValue = null)
        {
            var value = defaultValue;

            if (ContainsKey(key))
            {
                var obj = this[key];
                if (obj != null)
                {
                    value = obj is string ? (obj as string) : obj.ToString();
                }
            }

            return value;
        }

        public bool GetBooleanValue(string key, bool defaultValue = false)
        {
            var value = defaultValue;

            if (ContainsKey(key))
            {
                // A present key must hold a bool or text that bool.Parse accepts, such as "True";
                // a null value or text like "1" throws.
                value = (this[key] is bool) ? (bool) this[key] : bool.Parse(this[key].ToString());
            }

            return value;
        }

        public int GetIntValue(string key, int defaultValue = 0)
        {
            var value = defaultValue;

            if (ContainsKey(key))
            {
                // A present key must hold an int or text that int.Parse accepts. A long 42 becomes
                // "42" and then 42, while a null value throws.
                value = (this[key] is int) ? (int) this[key] : int.Parse(this[key].ToString());
            }

            return value;
        }
    }
}
