/*
 * Turns a flat list of {name, value} pairs into nested JSON by reading the bracket syntax in each
 * name, such as user[tags][] or items[0][name]. ParseSteps splits a name into steps, and tags each
 * step with its kind (object key or array index), the kind of the step after it, whether it is the
 * last step and whether it appends. Parse then walks those steps from one shared root object. For
 * each step, SetValue creates or reuses a container and returns it as the context for the next
 * step. Pairs are applied in list order, so a later pair with an existing name merges with the
 * earlier value instead of replacing it.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Linq;

namespace TelmeDor.ServerConnect
{
    public static class JsonForm
    {
        /// <summary>
        /// Same as the two-argument overload with isFile false, so an object already stored under a
        /// name is forked by key rather than merged into an array.
        /// </summary>
        public static JObject Parse(JArray collection)
        {
            return Parse(collection, false);
        }

        /// <summary>
        /// Every element of collection must be a JObject with "name" and "value"; a null or empty
        /// name yields no steps, so that pair is skipped.
        /// </summary>
        public static JObject Parse(JArray collection, bool isFile)
        {
            var ret = new JObject();

            foreach (JObject o in collection)
            {
                JArray steps = ParseSteps((string)o["name"]);
                JToken t = ret;

                if (steps != null)
                {
                    for (int i = 0; i < steps.Count; i++)
                    {
                        // Indexes beyond the number of posted values are kept as object keys
                        if ((string)steps[i]["type"] == "array" && (int)steps[i]["key"] > collection.Count)
                        {
                            // With 3 pairs posted, "a[50]" stores its value under the key "50" of
                            // an object rather than padding an array with 50 nulls. The limit is
                            // the total pair count, not the count for this name.
                            steps[i]["type"] = "object";
                            steps[i]["key"] = ((int)steps[i]["key"]).ToString();

                            // The previous step created the parent container, so it must now build
                            // a JObject instead of a JArray to accept the string key.
                            if (i > 0)
                            {
                                steps[i - 1]["nextType"] = "object";
                            }
                        }
                    }

                    foreach (JObject step in steps)
                    {
                        // An index into a name already held as an object becomes one of its keys.
                        if ((string)step["type"] == "array" && t.Type == JTokenType.Object)
                        {
                            step["type"] = "object";
                            step["key"] = ((int)step["key"]).ToString();
                        }

                        if ((string)step["type"] == "array")
                        {
                            // JArray's indexer throws on an index past the end, so only existing
                            // slots are read; a missing slot, or one that padding left null,
                            // passes null so SetValue pads the array or fills the slot.
                            if (((JArray)t).Count > (int)step["key"] && t[GetKey(step)].Type != JTokenType.Null)
                            {
                                t = SetValue(t, step, t[GetKey(step)], o["value"], isFile);
                            }
                            else
                            {
                                t = SetValue(t, step, null, o["value"], isFile);
                            }
                        } else
                        {
                            // A missing key on a JObject reads as null, which tells SetValue to
                            // create the container.
                            t = SetValue(t, step, t[GetKey(step)], o["value"], isFile);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Example: "items[0][name]" gives items (object, nextType array), 0 (array, nextType
        /// object), and name (object, last).
        /// </summary>
        private static JArray ParseSteps(string name)
        {
            var steps = new JArray();

            if (String.IsNullOrEmpty(name)) return null;

            // The anchored pattern matches only the text before the first "[", records it as the
            // root object step and strips it; a name that starts with "[" gets no root step.
            name = Regex.Replace(name, @"^([^\[]+)", match => {
                steps.Add(new JObject() {
                    { "type", "object" },
                    { "key", match.Groups[1].Value }
                });

                return "";
            });

            // A plain name such as "email" is a single last object step.
            if (name == "")
            {
                steps[0]["last"] = true;
                return steps;
            }

            while (!String.IsNullOrEmpty(name))
            {
                if (Regex.IsMatch(name, @"^\[([^\]]*)\]"))
                {
                    // Each pass strips exactly one leading bracket group, because the pattern is
                    // anchored at the start.
                    name = Regex.Replace(name, @"^\[([^\]]*)\]", match => {
                        var v = match.Groups[1].Value;

                        // Empty brackets add no step; they only flag the preceding step, so its
                        // final value is wrapped in, or added to, an array.
                        if (String.IsNullOrEmpty(v))
                        {
                            // Must be appending to array; a name that starts with "[]" has no step to flag.
                            if (steps.Count > 0)
                                steps[steps.Count - 1]["append"] = true;

                            return "";
                        }
                        else if (Regex.IsMatch(v, @"^\d+$"))
                        {
                            // Array
                            steps.Add(new JObject() {
                                { "type", "array" },
                                { "key", int.Parse(v) }
                            });

                            return "";
                        }
                        else
                        {
                            // Object
                            steps.Add(new JObject() {
                                { "type", "object" },
                                { "key", v }
                            });

                            return "";
                        }
                    });
                }
                else
                {
                    // Trailing text that is not a bracket group, such as the "c" in "a[b]c", ends
                    // parsing and is ignored.
                    break;
                }
            }

            // Set the next type of each step
            for (int i = 0; i < steps.Count; i++)
            {
                // nextType tells SetValue which container to create for the following step; last
                // marks where the value itself is written.
                JObject step = (JObject)steps[i];

                if (i + 1 < steps.Count)
                {
                    step["nextType"] = steps[i + 1]["type"];
                } else
                {
                    step["last"] = true;
                }
            }



            return steps;
        }

        /// <summary>
        /// Returns the token the next step works in. On the last step it writes the value and
        /// returns context; otherwise it returns the existing or newly created child container. A
        /// scalar found where a container is needed is wrapped as {"": scalar}, so "a=1" followed
        /// by "a[b]=2" gives {"": "1", "b": "2"}.
        /// </summary>
        private static JToken SetValue(JToken context, JObject step, JToken current, JToken value, bool isFile)
        {
            // Pads the array with nulls so the index exists before it is assigned: key 2 on an
            // empty array gives [null, null, null], and slot 2 is then replaced.
            if (current == null && (string)step["type"] == "array")
            {
                // Ensure array
                while (((JArray)context).Count <= (int)step["key"])
                {
                    ((JArray)context).Add(null);
                }
            }

            if (step["last"] != null)
            {
                // First value for this key: "tags[]=x" stores ["x"], while "tags=x" stores "x".
                if (current == null)
                {
                    if (step["append"] == null)
                    {
                        context[GetKey(step)] = value;
                    }
                    else
                    {
                        context[GetKey(step)] = new JArray(value);
                    }
                }
                else if (current.Type == JTokenType.Array)
                {
                    ((JArray)context[GetKey(step)]).Add(value);
                }
                else
                {
                    // An object already here (for example, from "a[b]=1") receives a later "a=2"
                    // under its empty key, giving {"b":"1","":"2"}; a third "a=3" finds "" taken
                    // and turns it into ["2","3"]. With isFile set, an object is treated as a
                    // single value and joins an array like a scalar does.
                    if (current.Type == JTokenType.Object && !isFile)
                    {
                        // Forked, store as object
                        return SetValue(current, new JObject() {
                            { "type", "object" },
                            { "key", "" },
                            { "last", true }
                        }, current[""], value, isFile);
                    }
                    // Forked: make it an array
                    context[GetKey(step)] = new JArray() { current, value };
                }

                // Parse discards this return value because no step follows a last step.
                return context;
            }

            if (current == null)
            {
                // The container type comes from the next step, so "a[0]" makes a an array and
                // "a[x]" makes a an object.
                if ((string)step["nextType"] == "array")
                {
                    // Array
                    context[GetKey(step)] = new JArray();
                } else
                {
                    // Object
                    context[GetKey(step)] = new JObject();
                }

                return context[GetKey(step)];
            }
            else if (current.Type == JTokenType.Object)
            {
                // Keep object
                return context[GetKey(step)];
            }
            else if (current.Type == JTokenType.Array)
            {
                // An existing array is reused only when the next step indexes into it.
                if ((string)step["nextType"] == "array")
                {
                    // Keep array
                    return current;
                }
                else
                {
                    // Convert to object
                    var ret = new JObject();

                    for (var i = 0; i < ((JArray)current).Count; i++)
                    {
                        if (current[i] != null)
                        {
                            ret[i.ToString()] = current[i];
                        }
                    }


                    return context[GetKey(step)] = ret;
                }
            }
            else
            {
                // Make it an object to support forks
                return context[GetKey(step)] = new JObject() { { "", current } };
            }
        }

        /// <summary>
        /// Json.NET stores integer keys in a JValue as Int64, and JArray's object indexer accepts
        /// only int. The result is therefore an int for array steps and a string for object steps.
        /// </summary>
        private static object GetKey(JObject step)
        {
            var key = ((JValue)step["key"]).Value;

            if (key is Int64)
            {
                key = Convert.ToInt32(key);
            }

            return key;
        }
    }
}
