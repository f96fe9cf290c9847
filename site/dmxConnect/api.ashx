<%@ WebHandler Language="C#" Class="ApiHandler" %>
// The API entry: /dmxConnect/api.ashx/users/list runs App_Data/ServerConnect/Api/users/list.json.
using System.Web;
using System.Web.SessionState;

public class ApiHandler : IHttpHandler, IRequiresSessionState
{
    public void ProcessRequest(HttpContext context)
    {
        TelmeDor.ServerConnect.App.Run(context.Request.PathInfo.TrimStart('/'));
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
