/*
 * Runs a JSON-described server action for one request. The constructor seeds the global scope with
 * request, environment, session and config values. Run turns an action name into a JSON file under
 * the API folder, and Define applies that file's settings, meta and vars before executing it.
 * Execution walks the "exec"/"steps" tree and runs each step through App.Execute; named results go
 * into Scope, and those marked output also go into Data. The first failing step is kept in Error
 * and then either handled by a "catch" block or passed to App.Error, and the outer call writes
 * Data as the JSON response.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;

namespace TelmeDor.ServerConnect {
    public class ServerConnect {

        /// <summary>
        /// Holds the exception from the latest failing step; ExecuteAction stops when it is set,
        /// and Execute clears it only after a catch block has run.
        /// </summary>
        public Exception Error = null;

        /// <summary>
        /// Response body; only steps that have a name and output true add to it.
        /// </summary>
        public JObject Data = new JObject();

        public Scope Scope = new Scope();

        /// <summary>
        /// Set before App.Execute is called, so after an exception it still points at the step that
        /// failed.
        /// </summary>
        public JToken lastAction = null;

        public ServerConnect()
        {
            Set("$_ENV", App._ENV);
            Set("$_SERVER", App._SERVER);
            Set("$_GET", App._GET);
            Set("$_POST", App._POST);
            Set("$_HEADER", App._HEADER);
            Set("$_COOKIE", App._COOKIE);
            Set("$_SESSION", App.Session.ToJObject());
            Set("$_CONFIG", App.Config);
        }
        /// <summary>
        /// Copies each top-level property into the global scope, so {"a":1,"b":2} becomes the two
        /// variables a and b.
        /// </summary>
        public void Set(JToken data)
        {
            if(data.Type != JTokenType.Object)
            {
                App.Error("Invalid data type for vars");
            }
            foreach (JProperty p in data)
            {
                Set(p.Name, p.Value);
            }
        }
        public void Set(string name, JToken value)
        {
            Scope.Global.Set(name, value);
        }

        public JToken Get(string name)
        {
            return Scope.Global.Get(name);
        }

        /// <summary>
        /// The name is joined to the API folder with ".json" appended, so "users/list" maps to
        /// ApiFolder/users/list.json.
        /// </summary>
        public void Run(string action)
        {
            string actionFile = Path.Combine(App.ApiFolder, action + ".json");
            App.Info("Loading action file {0}", actionFile);
            if (!IsInsideFolder(App.ApiFolder, actionFile))
            {
                App.Error("Action file {0} doesn't exist", actionFile);
                return;
            }
            if (!File.Exists(actionFile)){
                App.Error("Action file {0} doesn't exist", actionFile);
            }
            string json = File.ReadAllText(actionFile, Encoding.UTF8);
            Define(json);
        }

        /// <summary>
        /// Both paths are made absolute and the base gets a trailing separator, so folder "api"
        /// does not match sibling "api2". The match ignores case. For example, base "/srv/api/"
        /// against "/srv/api/../x.json" resolves to "/srv/x.json" and fails.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFolder.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        public void Define(string json)
        {
            Define(JToken.Parse(json));
        }

        /// <summary>
        /// Settings, meta and vars are applied before any step runs, so steps can see them. A
        /// "global" action in the module folder, if present, runs internally first, and then the
        /// data runs as the outer call.
        /// </summary>
        public void Define(JToken data)
        {
            if (data.Type == JTokenType.Object)
            {
                if (data["settings"] != null)
                {
                    Settings(data["settings"]);
                }
                if (data["meta"] != null)
                {
                    Meta(data["meta"]);
                }
                if (data["vars"] != null)
                {
                    Set(data["vars"]);
                }
            }
            
            if (ExistsAction("global"))
            {
                Exec(LoadAction("global"), true);
            }
            Exec(data);
        }

        public void Settings(string json)
        {
            Settings(JToken.Parse(json));
        }

        public void Settings(JToken data)
        {
            if (data["options"] != null && data["options"]["scriptTimeout"] != null)
            {
                App.Server.ScriptTimeout = (int)data["options"]["scriptTimeout"];
            } 
        }

        public void Meta(string json)
        {
            Meta(JToken.Parse(json));
        }

        public void Meta(JToken data)
        {
            // The validator type is looked up by name at run time and its static ParseMeta
            // receives the meta token; when that type is absent, meta is ignored.
            Type validator = App.GetType("Validation.Validator");
            if(validator != null)
            {
                validator.GetMethod("ParseMeta").Invoke(null, new object[] { data });
            }
        }

        public void Exec(string json)
        {
            Exec(JToken.Parse(json));
        }

        public void Exec(string json, bool intern)
        {
            Exec(JToken.Parse(json), intern);
        }

        public void Exec(JToken data)
        {
            Execute(data, false);
        }
        public void Exec(JToken data, bool intern)
        {
            Execute(data, intern);
        }

        public void Execute(JToken data, bool intern)
        {
            // An object with "exec" unwraps to that value and keeps the same intern flag.
            if(data.Type == JTokenType.Object && data["exec"] != null)
            {
                Execute(data["exec"], intern);
                return;
            }
            // Works on a deep copy, so changes made while executing do not reach the caller's
            // token.
            data = data.DeepClone();
            // Only the outermost call (intern false) sets headers and later writes the body; array
            // entries run with intern true, so this happens once.
            if (!intern)
            {
                App.Response.TrySkipIisCustomErrors = true;
                App.Response.Charset = "utf-8";
                App.Response.ContentType = "application/json";
                if(App.Config["cors"] != null && App.Config["cors"]["origin"] != null)
                {
                    App.Response.AddHeader("Access-Control-Allow-Origin", (string)App.Config["cors"]["origin"]);
                    // The credentials header is sent when "credentials" is missing or true; only
                    // an explicit false leaves it out.
                    if (App.Config["cors"]["credentials"] == null || (bool)App.Config["cors"]["credentials"])
                    {
                        App.Response.AddHeader("Access-Control-Allow-Credentials", "true");
                    }
                }
            }
            if (data.Type == JTokenType.Array)
            {
                // Each entry runs as its own task, with its own steps and catch.
                foreach (JToken task in data)
                {
                    Execute(task, true);
                }
            }
            else
            {
                // Non-object data is itself the steps. An object uses its "steps" member, or the
                // whole object when that member is absent, so a single step object runs directly.
                JToken act = (data.Type != JTokenType.Object) ? data : data["steps"] ?? data;
                ExecuteAction(act);
                if(Error != null)
                {
                    if (data.Type == JTokenType.Object && data["catch"] != null)
                    {
                        // The exception is exposed as $_ERROR for the catch steps. Error is reset
                        // afterwards, so later array tasks still run.
                        Set("$_ERROR", JToken.FromObject(Error));
                        ExecuteAction(data["catch"]);
                        Error = null;
                    }
                    else
                    {
                        // App.Error leaves the detail out unless DEBUG is on.
                        App.Error(Error);
                    }
                }
            }
            if (!intern)
            {
                // Data is serialized compactly with NumberJsonConvertor, then the response is
                // ended.
                App.Response.Write(Data.ToString(Formatting.None, new NumberJsonConvertor()));
                App.Response.End();
            }
        }

        /// <summary>
        /// A string names a JSON file in the module folder, which is loaded and run. An array runs
        /// in order and stops at the first error. An object runs only when it has both module and
        /// action; otherwise it is skipped without a result.
        /// </summary>
        public void ExecuteAction(JToken action)
        {
            if (action.Type == JTokenType.String)
            {
                action = LoadAction((string)action);
            }
            if (action.Type == JTokenType.Array)
            {
                foreach (JToken act in action)
                {
                    ExecuteAction(act);
                    if (Error != null)
                    {
                        return;
                    }
                }
            }
            else
            {
                if (action["disabled"] != null && (bool)action["disabled"])
                {
                    return;
                }
                if (action["module"] != null && action["action"] != null)
                {
                    JToken res = null;
                    lastAction = action;
                    try
                    {
                        res = App.Execute(action);
                    }
                    catch (System.Threading.ThreadAbortException)
                    {
                        // Response.End in a step ends the request; Mono does not always raise the
                        // abort again by itself once it has been caught.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // The exception is recorded rather than thrown, so Execute can route it to
                        // a catch block.
                        Error = e;
                        return;
                    }
                    if (action["name"] != null)
                    {
                        string name = (string)action["name"];
                        // The result is stored under its name even when it is null.
                        Scope.Set(name, res);
                        if (action["output"] != null && (bool)action["output"])
                        {
                            Data[name] = res;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks in the module folder, not the API folder used by Run.
        /// </summary>
        public bool ExistsAction(string action)
        {
            return File.Exists(Path.Combine(App.ModuleFolder, action + ".json"));
        }

        public JToken LoadAction(string action)
        {
            string actionFile = Path.Combine(App.ModuleFolder, action + ".json");

            if (!File.Exists(actionFile))
            {
                App.Error("Missing file {0}", actionFile);
            }

            // Module files are read as UTF-8 and parsed into a token that ExecuteAction or Exec
            // then runs.
            return JToken.Parse(File.ReadAllText(actionFile, Encoding.UTF8));
        }
    }
}
