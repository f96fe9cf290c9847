using TelmeDor.ServerConnect.IO;
using TelmeDor.ServerConnect.Module;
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
      if (repeat.Type == JTokenType.Integer || repeat.Type == JTokenType.Float)
      {
        repeat = new JArray((from x in Enumerable.Range(0, (int)repeat) select x).ToArray());
      }

      JArray outputFields = new JArray();
      if (options["outputFields"] != null && options["outputFields"].Type == JTokenType.Array)
      {
        outputFields = (JArray)options["outputFields"];
      }

      JArray array = new JArray();
      ServerConnect current = App.Current;
      JObject data = current.Data;
      Scope outer = current.Scope;
      try
      {
        if (repeat.Type == JTokenType.Object)
        {
          int num = 0;

          foreach (JProperty property in repeat)
          {
            current.Data = new JObject();
            using (Scope scope = current.Scope.Create())
            {
              current.Scope = scope;
              if (property.Value.Type == JTokenType.Object)
              {
                scope.Set((JObject)property.Value);
              }

              scope.Set("$key", property.Name);
              scope.Set("$name", property.Name);
              scope.Set("$value", property.Value);
              scope.Set("$index", num);
              scope.Set("$number", num + 1);
              scope.Set("$oddeven", num % 2);
              current.Execute(options["exec"], true);
              current.Scope = scope.Parent;
            }

            array.Add(current.Data);
            num++;
          }
        }
        else if (repeat.Type == JTokenType.Array)
        {
          JToken[] array2 = ((JArray)repeat).Children().ToArray();
          for (int i = 0; i < array2.Length; i++)
          {
            current.Data = new JObject();
            JToken jToken = array2[i];
            using (Scope scope2 = current.Scope.Create())
            {
              current.Scope = scope2;
              if (jToken.Type == JTokenType.Object)
              {
                JObject jObject = (JObject)jToken;
                scope2.Set(jObject);
                foreach (var item in jObject)
                {
                  if ((string)options["outputFilter"] == "exclude")
                  {
                    bool flag = false;
                    foreach (JToken item2 in outputFields)
                    {
                      string text = (string)item2;
                      if (item.Key == text)
                      {
                        flag = true;
                        break;
                      }
                    }

                    if (!flag)
                    {
                      current.Data.Add(item.Key, item.Value);
                    }
                  }
                  else
                  {
                    foreach (JToken item3 in outputFields)
                    {
                      string text2 = (string)item3;
                      if (item.Key == text2)
                      {
                        current.Data.Add(item.Key, item.Value);
                        break;
                      }
                    }
                  }
                }
              }

              scope2.Set("$key", i);
              scope2.Set("$name", i);
              scope2.Set("$value", jToken);
              scope2.Set("$index", i);
              scope2.Set("$number", i + 1);
              scope2.Set("$oddeven", i % 2);
              current.Execute(options["exec"], true);
              current.Scope = scope2.Parent;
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

      current.Data = data;
      return array;
    }

    [Option("while", required = true)]
    public static JToken While(JObject options)
    {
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
      if (options["key"] != null)
      {
        App.Current.Set((string)options["key"], options["value"]);
      }

      return options["value"];
    }

    public static JToken SetSession(JObject options, string name)
    {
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
      HttpCookie httpCookie = new HttpCookie(name);
      httpCookie.Value = (string)options["value"];
      if (options["domain"] != null)
      {
        httpCookie.Domain = (string)options["domain"];
      }

      if (options["path"] != null)
      {
        httpCookie.Path = (string)options["path"];
      }

      if (options["expires"] != null)
      {
        httpCookie.Expires = DateTime.Now.AddDays((int)options["expires"]);
      }

      httpCookie.Secure = ((options["secure"] != null) ? ((bool)options["secure"]) : false);
      httpCookie.HttpOnly = ((options["httpOnly"] != null) ? ((bool)options["httpOnly"]) : false);
      App.Response.SetCookie(httpCookie);
    }

    public static void RemoveCookie(JObject options, string name)
    {
      options = Parser.Parse(options);
      HttpCookie httpCookie = new HttpCookie(name);
      if (options["domain"] != null)
      {
        httpCookie.Domain = (string)options["domain"];
      }

      if (options["path"] != null)
      {
        httpCookie.Path = (string)options["path"];
      }

      httpCookie.Expires = DateTime.Now.AddDays(-1.0);
      httpCookie.Secure = ((options["secure"] != null) ? ((bool)options["secure"]) : false);
      httpCookie.HttpOnly = ((options["httpOnly"] != null) ? ((bool)options["httpOnly"]) : false);
      App.Response.SetCookie(httpCookie);
    }

    [Option("data", required = true)]
    public static void Response(JObject options)
    {
      options = Parser.Parse(options);
      if (options["status"] != null)
      {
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
      JObject jObject = new JObject();
      ServerConnect current = App.Current;
      string text = "lib/" + (string)options["exec"];
      if (current.ExistsAction(text))
      {
        JObject data = current.Data;
        using (Scope scope = current.Scope.Create())
        {
          current.Data = new JObject();
          current.Scope = scope;
          scope.Set("$_PARAM", Parser.Parse(options["params"]));
          try
          {
            current.Execute(current.LoadAction(text), true);
            jObject = current.Data;
          }
          finally
          {
            current.Scope = scope.Parent;
            current.Data = data;
          }
        }
      }

      return jObject;
    }

    [Option("exec", required = true)]
    public static JToken Group(JObject options, string name)
    {
      JObject jObject = new JObject();
      ServerConnect current = App.Current;
      if (!string.IsNullOrEmpty(name))
      {
        JObject value = current.Data;
        current.Data = new JObject();
        try
        {
          options["exec"].Exec();
          jObject = current.Data;
        }
        finally
        {
          current.Data = value;
        }
      }
      else
      {
        options["exec"].Exec();
      }

      return jObject;
    }

    public static JToken RandomUUID(JObject options)
    {
      return Guid.NewGuid();
    }
  }
}
