/*
 * Attaches a fixed string, set once by the constructor and read only through Value, to whatever it
 * decorates.
 */
using System;

namespace ZALLAFEN.Core.Engine.Attributes
{
    public class EnumStringAttribute : Attribute
    {
        private string _value;

        public EnumStringAttribute(string value)
        {
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }
    }
}
