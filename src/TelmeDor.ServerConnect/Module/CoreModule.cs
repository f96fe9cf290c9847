/*
 * Provides the built-in actions of the scripting runtime: loops, branching, value, session and
 * cookie setters, response control, error handling and sub-action calls. Each action reads its
 * arguments from a JObject of options. Some options carry parse = true on their Option attribute,
 * and others are parsed inside the method through Parser. Repeat, Exec and Group swap
 * App.Current's Data, and Repeat and Exec also swap its Scope, so a nested step gets its own
 * output object and variables. The caller's values are put back afterwards, including when a step
 * throws.
 */
using TelmeDor.ServerConnect.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web;

namespace TelmeDor.ServerConnect.Module
{
  public static class CoreModule
  {
    [Option("repeat", required = true, parse = true)]
    [Option("outputFilter", defaultValue = "include")]
    public static JToken Repeat(JObject options)
    {
      JToken repeat = options["repeat"];
      if (repeat == null)
      {
        return null;
      }
      // A number is turned into a range, so repeat 3 iterates over 0, 1, 2; a value that is
      // neither object nor array after this gives an empty result array.
      if (repeat.Type == JTokenType.Integer || repeat.Type == JTokenType.Float)
      {
        repeat = new JArray(Enumerable.Range(0, (int)repeat).ToArray());
      }

      // Without an outputFields array the list stays empty, so include mode copies no record
      // fields and exclude mode copies all of them.
      JArray outputFields = new JArray();
      if (options["outputFields"] != null && options["outputFields"].Type == JTokenType.Array)
      {
        outputFields = (JArray)options["outputFields"];
      }

      JArray array = new JArray();
      // The caller's Data and Scope are saved here so they can be put back after the loop or on
      // failure.
      ServerConnect current = App.Current;
      JObject data = current.Data;
      Scope outer = current.Scope;
      try
      {
        if (repeat.Type == JTokenType.Object)
        {
          int index = 0;

          foreach (JProperty property in repeat)
          {
            // Each iteration gets a fresh Data object, and whatever exec writes there becomes that
            // iteration's entry in the result array.
            current.Data = new JObject();
            using (Scope scope = current.Scope.Create())
            {
              current.Scope = scope;
              if (property.Value.Type == JTokenType.Object)
              {
                // An object value's properties become scope variables alongside the $ variables
                // set below; object input is not filtered by outputFields.
                scope.Set((JObject)property.Value);
              }

              // For object input, $key and $name hold the property name; $oddeven alternates 0, 1,
              // 0 starting from the first item.
              scope.Set("$key", property.Name);
              scope.Set("$name", property.Name);
              scope.Set("$value", property.Value);
              scope.Set("$index", index);
              scope.Set("$number", index + 1);
              scope.Set("$oddeven", index % 2);
              current.Execute(options["exec"], true);
              // Restores the outer scope before the using block disposes this one.
              current.Scope = scope.Parent;
            }

            array.Add(current.Data);
            index++;
          }
        }
        else if (repeat.Type == JTokenType.Array)
        {
          JToken[] items = ((JArray)repeat).Children().ToArray();
          for (int i = 0; i < items.Length; i++)
          {
            current.Data = new JObject();
            JToken value = items[i];
            using (Scope scope = current.Scope.Create())
            {
              current.Scope = scope;
              if (value.Type == JTokenType.Object)
              {
                JObject record = (JObject)value;
                // Record fields go into scope before the $ variables, so a field sharing one of
                // their names is overwritten by the loop value.
                scope.Set(record);
                foreach (var item in record)
                {
                  // With outputFields ["id"], a record {id:1, name:"a"} starts its Data as {id:1}
                  // in include mode and as {name:"a"} in exclude mode.
                  if ((string)options["outputFilter"] == "exclude")
                  {
                    bool excluded = false;
                    foreach (JToken outputField in outputFields)
                    {
                      if (item.Key == (string)outputField)
                      {
                        excluded = true;
                        break;
                      }
                    }

                    if (!excluded)
                    {
                      current.Data.Add(item.Key, item.Value);
                    }
                  }
                  else
                  {
                    foreach (JToken outputField in outputFields)
                    {
                      if (item.Key == (string)outputField)
                      {
                        current.Data.Add(item.Key, item.Value);
                        break;
                      }
                    }
                  }
                }
              }

              // For array input, $key and $name hold the numeric index rather than a name.
              scope.Set("$key", i);
              scope.Set("$name", i);
              scope.Set("$value", value);
              scope.Set("$index", i);
              scope.Set("$number", i + 1);
              scope.Set("$oddeven", i % 2);
              current.Execute(options["exec"], true);
              current.Scope = scope.Parent;
            }

            array.Add(current.Data);
          }
        }
      }
      catch
      {
        // A failing step leaves the loop with the caller's scope and data back in place.
        current.Scope = outer;
        current.Data = data;
        throw;
      }

      // Only Data needs restoring here, because each iteration already reset Scope to its parent.
      current.Data = data;
      return array;
    }

    [Option("while", required = true)]
    public static JToken While(JObject options)
    {
      // The condition is not marked for parsing up front, so it is parsed again before every pass
      // and can see changes made by exec.
      while (Parser.Parse(options["while"]).ToBool())
      {
        options["exec"].Exec();
      }

      return null;
    }

    [Option("if", required = true, parse = true)]
    public static JToken Condition(JObject options)
    {
      if (options["if"].ToBool())
      {
        options["then"].Exec();
        return new JValue(true);
      }

      options["else"].Exec();
      return new JValue(false);
    }

    public static JToken Conditions(JObject options)
    {
      // Cases are tried in order, and only the first whose parsed when value is true runs; false
      // means none matched.
      foreach (JObject item in (JArray)options["conditions"])
      {
        if (Parser.Parse(item["when"]).ToBool())
        {
          item["then"].Exec();
          return new JValue(true);
        }
      }

      return new JValue(false);
    }

    [Option("expression", required = true, parse = true)]
    public static JToken Select(JObject options)
    {
      // Each case value is parsed and compared to the expression with JValue equality; the first
      // match runs its exec and ends the search.
      JValue expr = (JValue)options["expression"];
      foreach (JObject item in (JArray)options["cases"])
      {
        JValue right = (JValue)Parser.Parse(item["value"]);
        if (expr.Equals(right))
        {
          item["exec"].Exec();
          return new JValue(true);
        }
      }

      return new JValue(false);
    }

    [Option("value", required = true, parse = true)]
    public static JToken SetValue(JObject options)
    {
      // Without a key, the value is only returned and not stored.
      if (options["key"] != null)
      {
        App.Current.Set((string)options["key"], options["value"]);
      }

      return options["value"];
    }

    public static JToken SetSession(JObject options, string name)
    {
      // The whole options object is parsed first, then its value is stored under the given session
      // name.
      options = Parser.Parse(options);
      App.Session.Add(name, options["value"]);
      return options["value"];
    }

    public static void RemoveSession(JObject options, string name)
    {
      App.Session.Remove(name);
    }

    public static void SetCookie(JObject options, string name)
    {
      options = Parser.Parse(options);
      HttpCookie cookie = new HttpCookie(name);
      cookie.Value = (string)options["value"];
      if (options["domain"] != null)
      {
        cookie.Domain = (string)options["domain"];
      }

      if (options["path"] != null)
      {
        cookie.Path = (string)options["path"];
      }

      if (options["expires"] != null)
      {
        // expires counts whole days from the current local time; without it, no expiry date is set
        // on the cookie.
        cookie.Expires = DateTime.Now.AddDays((int)options["expires"]);
      }

      cookie.Secure = options["secure"] != null && (bool)options["secure"];
      cookie.HttpOnly = options["httpOnly"] != null && (bool)options["httpOnly"];
      App.Response.SetCookie(cookie);
    }

    public static void RemoveCookie(JObject options, string name)
    {
      options = Parser.Parse(options);
      HttpCookie cookie = new HttpCookie(name);
      if (options["domain"] != null)
      {
        cookie.Domain = (string)options["domain"];
      }

      if (options["path"] != null)
      {
        cookie.Path = (string)options["path"];
      }

      // Sending the same name with an expiry in the past asks the browser to drop the cookie;
      // domain and path are copied so they match the cookie being removed.
      cookie.Expires = DateTime.Now.AddDays(-1.0);
      cookie.Secure = options["secure"] != null && (bool)options["secure"];
      cookie.HttpOnly = options["httpOnly"] != null && (bool)options["httpOnly"];
      App.Response.SetCookie(cookie);
    }

    [Option("data", required = true)]
    public static void Response(JObject options)
    {
      options = Parser.Parse(options);
      if (options["status"] != null)
      {
        // The status is applied only when given, and it is set before the data is written and the
        // response ended.
        App.Response.StatusCode = (int)options["status"];
      }

      App.Response.Write(options["data"]);
      App.Response.End();
    }

    [Option("message", required = true, parse = true)]
    public static void Error(JObject options)
    {
      App.Error((string)options["message"]);
    }

    [Option("url", required = true, parse = true)]
    [Option("status", parse = true, defaultValue = 302)]
    public static void Redirect(JObject options)
    {
      // Only status 301 gives a permanent redirect; any other value, including the default 302,
      // goes through the normal Redirect.
      if ((int)options["status"] == 301)
      {
        App.Response.RedirectPermanent((string)options["url"]);
      }
      else
      {
        App.Response.Redirect((string)options["url"]);
      }
    }

    [Option("try", required = true)]
    [Option("catch", required = true)]
    public static JToken Trycatch(JObject options)
    {
      try
      {
        options["try"].Exec();
      }
      catch (Exception ex)
      {
        // The exception message is exposed as $_ERROR and the app's Error is cleared before the
        // catch steps run. The exception is not rethrown, so execution goes on after this action.
        App.Current.Set("$_ERROR", JToken.FromObject(ex.Message));
        App.Current.Error = null;
        if (options["catch"] != null)
        {
          options["catch"].Exec();
        }
      }

      return null;
    }

    [Option("exec", required = true)]
    public static JToken Exec(JObject options)
    {
      JObject result = new JObject();
      ServerConnect current = App.Current;
      // The name is looked up under lib/; an unknown action returns an empty object without
      // running anything.
      string action = "lib/" + (string)options["exec"];
      if (current.ExistsAction(action))
      {
        JObject data = current.Data;
        using (Scope scope = current.Scope.Create())
        {
          current.Data = new JObject();
          current.Scope = scope;
          // The params option is parsed and exposed to the loaded action as $_PARAM in the child
          // scope.
          scope.Set("$_PARAM", Parser.Parse(options["params"]));
          try
          {
            // Whatever the action writes to the fresh Data object is returned, and finally puts
            // back the scope and data even if the action throws.
            current.Execute(current.LoadAction(action), true);
            result = current.Data;
          }
          finally
          {
            current.Scope = scope.Parent;
            current.Data = data;
          }
        }
      }

      return result;
    }

    [Option("exec", required = true)]
    public static JToken Group(JObject options, string name)
    {
      JObject result = new JObject();
      ServerConnect current = App.Current;
      // A named group collects its steps' output in its own Data object and returns it; an unnamed
      // group writes straight into the caller's Data and returns an empty object.
      if (!string.IsNullOrEmpty(name))
      {
        JObject data = current.Data;
        current.Data = new JObject();
        try
        {
          options["exec"].Exec();
          result = current.Data;
        }
        finally
        {
          current.Data = data;
        }
      }
      else
      {
        options["exec"].Exec();
      }

      return result;
    }

    public static JToken RandomUUID(JObject options)
    {
      // Returns a new random GUID, which is converted to a JToken implicitly.
      return Guid.NewGuid();
    }
  }
}
