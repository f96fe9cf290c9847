/*
 * Declares the rules for one option of an action method; App.Execute applies the default, parsing
 * and required check for each of these attributes.
 */
using System;

namespace TelmeDor.ServerConnect
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class Option : Attribute
    {
        public string name;
        public bool required;
        public bool parse;
        public object defaultValue;
        public Option(string name)
        {
            this.name = name;
        }
    }
}
