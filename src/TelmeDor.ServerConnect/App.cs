/*
 * Static entry point of the runtime. At first use it scans the bin folder for plug-in assemblies
 * and registers module types and formatter methods. It also exposes the current HTTP objects and
 * caches request data in HttpContext.Items, so each request parses it once. Execute maps an action
 * token to a module method, fills in option defaults, parses and checks options, and invokes the
 * method by reflection. The Error overloads write a JSON 500 response and end the request; in
 * debug mode they include the detail and the last action run.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.SessionState;

namespace TelmeDor.ServerConnect
{
    public static class App
    {
        /// <summary>
        /// These initializers call Server.MapPath through HttpContext.Current, so the class must
        /// first be touched during a request.
        /// </summary>
        public static string DataFolder = Server.MapPath("~/App_Data/ServerConnect/");
        public static string ApiFolder = Server.MapPath("~/App_Data/ServerConnect/Api/");
        public static string ModuleFolder = Server.MapPath("~/App_Data/ServerConnect/modules/");
        public static string FontsFolder = Server.MapPath("~/dmxConnect/Fonts/");

        /// <summary>
        /// Keyed by the lower-cased type name including its suffix, so module "Foo" is found as
        /// "foomodule".
        /// </summary>
        static Dictionary<string, Type> modules;

        /// <summary>
        /// Keyed by lower-cased method name, "_" and parameter count, so overloads of different
        /// arity coexist; two formatters with the same name and count make Add throw.
        /// </summary>
        static Dictionary<string, MethodInfo> formatters;

        /// <summary>
        /// Runs once per AppDomain; a duplicate module name (compared ignoring case) makes Add
        /// throw, and the whole type then fails to initialize.
        /// </summary>
        static App()
        {
            System.Diagnostics.Trace.TraceInformation("Starting Server Connect Application");
            modules = new Dictionary<string, Type>();
            formatters = new Dictionary<string, MethodInfo>();

            // Load Assemblies
            var dir = new DirectoryInfo(HttpRuntime.BinDirectory);
            foreach (FileInfo file in dir.GetFiles("TelmeDor.ServerConnect*.dll", SearchOption.TopDirectoryOnly))
            {
                System.Diagnostics.Trace.TraceInformation("Loading assembly {0}", file);
                Assembly asm = Assembly.LoadFrom(file.FullName);
                foreach (Type type in asm.GetTypes())
                {
                    if (type.IsClass)
                    {
                        System.Diagnostics.Trace.TraceInformation("CHECK NAMESPACE {0}", type.Namespace);
                        // Load Modules
                        if (type.Namespace == "TelmeDor.ServerConnect.Module")
                        {
                            if (type.Name.EndsWith("Module"))
                            {
                                System.Diagnostics.Trace.TraceInformation("FOUND MODULE {0}", type.Name);
                                // Add information to the module store
                                modules.Add(type.Name.ToLower(), type);
                            }
                        }

                        if (type.Namespace == "TelmeDor.ServerConnect.Formatters")
                        {
                            foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public))
                            {
                                System.Diagnostics.Trace.TraceInformation("FOUND FORMATTER {0}", m.Name);
                                // Add information to the formatters store
                                formatters.Add(m.Name.ToLower() + "_" + m.GetParameters().Length, m);
                            }
                        }


                    }
                }
            }
        }

        // Current action
        public static ServerConnect Current
        {
            // One ServerConnect per request, shared by Run, Exec and the Error methods, which read
            // its lastAction.
            get
            {
                if (HttpContext.Current.Items["__app__"] == null)
                {
                    HttpContext.Current.Items["__app__"] = new ServerConnect();
                }

                return (ServerConnect)HttpContext.Current.Items["__app__"];
            }
        }

        // Config
        public static JObject Config
        {
            // Read from disk at most once per request; a missing config.json gives an empty
            // object.
            get
            {
                if (HttpContext.Current.Items["__config__"] == null)
                {
                    HttpContext.Current.Items["__config__"] = LoadConfig();
                }

                return (JObject)HttpContext.Current.Items["__config__"];
            }
        }

        public static HttpRequest Request
        {
            get { return HttpContext.Current.Request; }
        }

        public static HttpResponse Response
        {
            get { return HttpContext.Current.Response; }
        }

        public static HttpServerUtility Server
        {
            get { return HttpContext.Current.Server; }
        }

        public static HttpSessionState Session
        {
            get { return HttpContext.Current.Session; }
        }

        public static JObject _ENV
        {
            // Unlike the request collections below, this is rebuilt on every access.
            get
            {
                var ret = new JObject();

                foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
                {
                    ret.Add((string)entry.Key, (string)entry.Value);
                }

                return ret;
            }
        }

        public static JObject _SERVER
        {
            get
            {
                if (HttpContext.Current.Items["__$server__"] == null)
                {
                    JObject ret = new JObject();
                    foreach (string key in Request.ServerVariables.AllKeys)
                    {
                        ret[key] = Request.ServerVariables[key];
                    }

                    HttpContext.Current.Items["__$server__"] = ret;

                }

                return (JObject)HttpContext.Current.Items["__$server__"];
            }
        }

        public static JObject _GET
        {
            get
            {
                // Repeated keys each become a pair, so JsonForm merges them: ?a=1&a=2 gives
                // {"a":["1","2"]}, and ?a[x]=1 gives {"a":{"x":"1"}}. A value sent without a name
                // has a null key, and JsonForm skips it.
                if (HttpContext.Current.Items["__$get__"] == null)
                {
                    JArray fields = new JArray();

                    foreach (string key in Request.QueryString.AllKeys)
                    {
                        foreach (String value in Request.QueryString.GetValues(key))
                        {
                            fields.Add(new JObject() { {"name", key }, { "value", value } });
                        }
                    }

                    HttpContext.Current.Items["__$get__"] = JsonForm.Parse(fields);

                }

                return (JObject)HttpContext.Current.Items["__$get__"];
            }
        }

        public static JObject _POST
        {
            get
            {
                if (HttpContext.Current.Items["__$post__"] == null)
                {
                    // Form fields are added first and files after them, so a file field that
                    // shares a field name merges into it.
                    JArray fields = new JArray();

                    foreach (string key in Request.Form.AllKeys)
                    {
                        foreach (String value in Request.Form.GetValues(key))
                        {
                            fields.Add(new JObject() { { "name", key }, { "value", value } });
                        }
                    }

                    string[] fileKeys = Request.Files.AllKeys;
                    for (int i = 0; i < fileKeys.Length; i++)
                    {
                        // Each file becomes a descriptor rather than content; index is its
                        // position in Request.Files, used to find the posted file again.
                        fields.Add(new JObject() { { "name", fileKeys[i] }, {
                            "value", new JObject() { { "isFile", true }, { "error", 0 }, { "index", i }, { "field", fileKeys[i] }, { "name", Request.Files[i].FileName },
                                { "type", Request.Files[i].ContentType }, { "size", Request.Files[i].ContentLength } } } });
                    }

                    HttpContext.Current.Items["__$post__"] = JsonForm.Parse(fields);

                }

                return (JObject)HttpContext.Current.Items["__$post__"];
            }
        }
        
        public static JObject _HEADER
        {
            get
            {
                if (HttpContext.Current.Items["__$header__"] == null)
                {
                    JObject ret = new JObject();
                    foreach (string key in Request.Headers.AllKeys)
                    {
                        ret[key] = Request.Headers[key];
                    }

                    HttpContext.Current.Items["__$header__"] = ret;

                }

                return (JObject)HttpContext.Current.Items["__$header__"];
            }
        }

        public static JObject _COOKIE
        {
            get
            {
                if (HttpContext.Current.Items["__$cookie__"] == null)
                {
                    JObject ret = new JObject();

                    foreach (string key in Request.Cookies.AllKeys)
                    {
                        // The whole HttpCookie object is serialized, not just its value string.
                        ret[key] = JToken.FromObject(Request.Cookies[key]);
                    }

                    HttpContext.Current.Items["__$cookie__"] = ret;

                }

                return (JObject)HttpContext.Current.Items["__$cookie__"];
            }
        }

        /// <summary>
        /// font is a file name relative to FontsFolder; the first family in the file is used.
        /// </summary>
        public static Font LoadFont(string font, float size)
        {
            PrivateFontCollection fonts = new PrivateFontCollection();
            fonts.AddFontFile(Path.Combine(App.FontsFolder, font));

            return new Font(fonts.Families[0], size, App.GetFontStyle(fonts.Families[0]));
        }

        /// <summary>
        /// A Font built with a style the family lacks throws, so this returns the first available
        /// style in order Regular, Bold, Italic, Underline, and falls back to Strikeout.
        /// </summary>
        public static FontStyle GetFontStyle(FontFamily font)
        {
            if (font.IsStyleAvailable(FontStyle.Regular))
            {
                return FontStyle.Regular;
            }
            else if (font.IsStyleAvailable(FontStyle.Bold))
            {
                return FontStyle.Bold;
            }
            else if (font.IsStyleAvailable(FontStyle.Italic))
            {
                return FontStyle.Italic;
            }
            else if (font.IsStyleAvailable(FontStyle.Underline))
            {
                return FontStyle.Underline;
            }

            return FontStyle.Strikeout;
        }

        public static void Run(string action)
        {
            App.Current.Run(action);
        }

        public static void Exec(string action)
        {
            App.Current.Exec(action);
        }

        public static void Exec(string action, bool intern)
        {
            App.Current.Exec(action, intern);
        }

        public static JObject LoadConfig()
        {
            JObject ret = new JObject();
            string configPath = Path.Combine(DataFolder, "config.json");

            if (File.Exists(configPath))
            {
                ret = JObject.Parse(File.ReadAllText(configPath));
            }

            return ret;
        }

        /// <summary>
        /// Only lower-cases the name, so callers must pass the "name_argcount" form used as the
        /// key; an unknown name gives null.
        /// </summary>
        public static MethodInfo GetFormatter(string name)
        {
            if (formatters.ContainsKey(name.ToLower()))
            {
                return formatters[name.ToLower()];
            }
            return null;
        }

        /// <summary>
        /// Prefixes the namespace and matches ignoring case. Type.GetType checks only the calling
        /// assembly and mscorlib, so every loaded assembly is searched next; the result is null if
        /// none has the type.
        /// </summary>
        public static Type GetType(string name)
        {
            name = "TelmeDor.ServerConnect." + name;

            Type r = Type.GetType(name, false, ignoreCase: true);

            if (r == null)
            {
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(asm => asm.GetType(name, false, true) != null);
                if (assembly == null)
                {
                    return null;
                }
                r = assembly.GetType(name, false, true);
            }

            return r;
        }

        /// <summary>
        /// action must carry "module", "action" and an "options" object. Error ends the response by
        /// aborting the thread, so the code after each check runs only when the check passed.
        /// </summary>
        public static JToken Execute(JToken action)
        {
            if (!modules.ContainsKey((((string)action["module"]) + "Module").ToLower()))
            {
                Error("Module {0} could not be loaded, Loaded modules are {1}", action["module"], String.Join(", ", modules.Keys.ToArray()));
            }

            Type moduleType = modules[(((string)action["module"]) + "Module").ToLower()];
            if (moduleType == null)
            {
                Error("Module {0} could not be loaded", action["module"]);
            }



            // Matches only public static methods, ignoring case.
            MethodInfo act = moduleType.GetMethod((string)action["action"],
                BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public);

            if (act == null)
            {
                Error("Action {0} was not found in module {1}", action["action"], action["module"]);
            }

            IEnumerable attributes = act.GetCustomAttributes(typeof(Option), false);

            // Order matters: the default is filled first, so it is also parsed and it satisfies a
            // required check. A required option with a default therefore never fails.
            foreach (Option option in attributes)
            {
                if (option.defaultValue != null && action["options"][option.name] == null)
                {
                    action["options"][option.name] = JToken.FromObject(option.defaultValue);
                }

                if (option.parse && action["options"][option.name] != null)
                {
                    action["options"][option.name] = Parser.Parse(action["options"][option.name]);
                }

                if (option.required && action["options"][option.name] == null)
                {
                    App.Error("Option '{0}' in action '{1}' of module '{2}' is required", option.name, action["action"], action["module"]);
                }
            }

            // Loads the actions parameters
            ParameterInfo[] parameters = act.GetParameters();


            var arguments = new List<dynamic>();

            // Each method parameter takes the action property of the same name, such as options
            // for a parameter named options; a missing property passes null.
            foreach (ParameterInfo param in parameters)
            {
                arguments.Add(Convert.ChangeType(action[param.Name], param.ParameterType));
            }

            App.Info("Execute action {0} in module {1}", action["action"], action["module"]);

            // Invokes the given action in the received module.    

            try
            {
                return (JToken)act.Invoke(null, arguments.ToArray());
            }
            catch (TargetInvocationException e)
            {
                // Reports the action's own exception rather than the reflection wrapper.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static void Info(string message) {
            System.Diagnostics.Trace.TraceInformation(message);
        }
        public static void Info(string message, params object[] args) {
            System.Diagnostics.Trace.TraceInformation(message, args);
        }
        public static void Warn(string message)
        {
            System.Diagnostics.Trace.TraceWarning(message);
        }
        public static void Warn(string message, params object[] args) {
            System.Diagnostics.Trace.TraceWarning(message, args);
        }
        /// <summary>
        /// DEBUG counts when its text is "true" in any case, so both the string "TRUE" and a JSON
        /// true (read as "True") enable full detail.
        /// </summary>
        public static void Error(Exception error) {
            System.Diagnostics.Trace.TraceError(error.Message);
            Response.StatusCode = 500;
            if (Config["DEBUG"] != null && ((string)Config["DEBUG"]).ToLower() == "true")
            {
                Response.Write(new JObject() { { "message", error.Message }, { "lastAction", Current.lastAction },  { "orgException", JToken.FromObject(error) } });
            } else
            {
                Response.Write(new JObject() { { "message", "A server error occured, to see the error enable the DEBUG flag." } });
            }
            // Ends the request here, so nothing written later is sent.
            Response.End();
        }
        public static void Error(string message) {
            System.Diagnostics.Trace.TraceError(message);
            Response.StatusCode = 500;
            if (Config["DEBUG"] != null && ((string)Config["DEBUG"]).ToLower() == "true")
            {
                Response.Write(new JObject() { { "message", message }, { "lastAction", Current.lastAction } });
            }
            else
            {
                Response.Write(new JObject() { { "message", "A server error occured, to see the error enable the DEBUG flag." } });
            }
            Response.End();
        }
        /// <summary>
        /// args format both the trace entry and the debug message.
        /// </summary>
        public static void Error(string message, params object[] args) {
            System.Diagnostics.Trace.TraceError(message, args);
            Response.StatusCode = 500;
            if (Config["DEBUG"] != null && ((string)Config["DEBUG"]).ToLower() == "true")
            {
                Response.Write(new JObject() { { "message", string.Format(message, args) }, { "lastAction", Current.lastAction } });
            }
            else
            {
                Response.Write(new JObject() { { "message", "A server error occured, to see the error enable the DEBUG flag." } });
            }
            Response.End();
        }
    }
}
