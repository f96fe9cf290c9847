<%@ WebHandler Language="C#" Class="SchemaHandler" %>
// The schema entry: lists the tables, views and procedures of ?connectionString=...&schema[]=...
using System.Web;

public class SchemaHandler : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        TelmeDor.ServerConnect.Database.Connector.GetSchemas();
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
