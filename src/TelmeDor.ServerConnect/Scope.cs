/*
 * Keeps named JSON values in a chain of levels. Create links a child to its parent, while Set and
 * Remove change only the local JObject. Get falls back through the parents until some level has
 * the name, so a child's value hides the same name above it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace TelmeDor.ServerConnect
{
    public class Scope : IDisposable
    {
        private Scope parent;
        private JObject data;

        public Scope() : this(null)
        {


        }

        public Scope(Scope parent)
        {
            this.parent = parent;
            this.data = new JObject();
        }

        /// <summary>
        /// Follows parent links recursively up to the root, the level that has no parent.
        /// </summary>
        public Scope Global
        {
            get
            {
                if (parent == null)
                {
                    return this;
                }
                return parent.Global;
            }
        }

        public Scope Parent
        {
            get
            {
                return parent;
            }
        }

        public JObject Data
        {
            get
            {
                return data;
            }
        }

        public JToken this[String key]
        {
           get
            {
                return Get(key);
            }
            set
            {
                Set(key, value);
            }
            
        }

        public Scope Create()
        {
            return new Scope(this);
        }

        public void Set(JObject obj)
        {
            foreach(KeyValuePair<String,JToken> item in obj)
            {
                Set(item.Key, item.Value);
            }
        }
        /// <summary>
        /// Removing first lets Set overwrite, since JObject.Add rejects a name already present.
        /// </summary>
        public void Set(String key, JToken val)
        {
            Remove(key);
            data.Add(key, val);
        }

        public JToken Get(String key)
        {
            // The JObject indexer gives null for a missing name, which starts the walk upward; a
            // stored JSON null is not C# null and stops it here.
            JToken ret = data[key];
            if (ret == null && parent != null)
            {
                ret = parent.Get(key);
            }
            return ret;
        }
        /// <summary>
        /// Afterwards any same-named parent value shows through Get again.
        /// </summary>
        public void Remove(String key)
        {
            data.Remove(key);
        }

        public override String ToString()
        {
            return data.ToString();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Scope()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the explicit Dispose path clears the references.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                parent = null;
                data = null;
            }
        }
    }
}
