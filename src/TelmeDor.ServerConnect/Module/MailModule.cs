/*
 * Builds mail transports and sends mail through them. Setup turns options into an SmtpClient and
 * stores it in the current request's HttpContext.Items under "__mail__" plus the instance name.
 * Send reads that slot and, if it is empty, runs the action "Mailer/<instance>" and reads it
 * again. Send then assembles a UTF-8 message from static text or a template file, rewrites HTML
 * links and can embed images. It sends the message and returns a list of debug notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Mail;
using System.Text;
using Newtonsoft.Json.Linq;
using TelmeDor.ServerConnect;

namespace TelmeDor.ServerConnect.Module
{
	public class MailModule
	{
		[
			Option("server", parse = true, defaultValue = "smtp"),
			Option("host", parse = true, defaultValue = "localhost"),
			Option("port", parse = true, defaultValue = 25),
			Option("useSSL", parse = true, defaultValue = false),
			Option("username", parse = true, defaultValue = ""),
			Option("password", parse = true, defaultValue = ""),
			Option("pickupDirectory", parse = true),
		]
		public static JToken Setup(JObject options, string name)
		{
			SmtpClient smtp = new SmtpClient();

			// The "smtp" server sends over the network; any other value uses pickupDirectory when
			// it is given, and IIS's pickup directory otherwise.
			if ((string) options["server"] == "smtp")
			{
				smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
				smtp.Host = (string) options["host"];
				smtp.Port = (int) options["port"];
				smtp.EnableSsl = (bool) options["useSSL"];
				// Credentials are only attached when a username is set, so an empty username sends
				// without authentication.
				if (!String.IsNullOrEmpty((string) options["username"]))
					smtp.Credentials = new NetworkCredential((string) options["username"], (string) options["password"]);
			}
			else if (options["pickupDirectory"] != null)
			{
				smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
				smtp.PickupDirectoryLocation = (string) options["pickupDirectory"];
			}
			else
			{
				smtp.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
			}

			// The client lives in request-scoped items, so it is only visible to later steps of
			// the same request.
			HttpContext.Current.Items["__mail__" + name] = smtp;
			return null;
		}

		[
			Option("instance", required = true),
			Option("subject", parse = true, required = true),
			Option("fromEmail", parse = true, required = true),
			Option("fromName", parse = true, defaultValue = ""),
			Option("toEmail", parse = true, required = true),
			Option("toName", parse = true, defaultValue = ""),
			Option("cc", parse = true, defaultValue = ""),
			Option("bcc", parse = true, defaultValue = ""),
			Option("source", parse = true, defaultValue = "static"),
			Option("contentType", parse = true, defaultValue = "text"),
			Option("body", parse = true, defaultValue = ""),
			Option("bodyFile", parse = true, defaultValue = ""),
			Option("embedImages", parse = true, defaultValue = false),
			Option("importance", parse = true, defaultValue = 1),
			Option("attachments", parse = true),
		]
		public static JToken Send(JObject options)
		{
			var debug = new JArray();
			// Instance names are shared with Setup's name argument, so "main" here reads the
			// client stored by Setup under "__mail__main".
			SmtpClient smtp = (SmtpClient) HttpContext.Current.Items["__mail__" + options["instance"]];
			if (smtp == null)
			{
				var actionName = "Mailer/" + options["instance"];
				App.Execute(App.Current.LoadAction(actionName));
				smtp = (SmtpClient) HttpContext.Current.Items["__mail__" + options["instance"]];
			}

			var message = new MailMessage();
			message.SubjectEncoding = Encoding.UTF8;
			message.BodyEncoding = Encoding.UTF8;
			message.Subject = (string) options["subject"];
			message.From = new MailAddress((string) options["fromEmail"], (string) options["fromName"], Encoding.UTF8);
			message.To.Add(new MailAddress((string) options["toEmail"], (string) options["toName"], Encoding.UTF8));
			// cc and bcc each take one address, given as a single string.
			if (!String.IsNullOrEmpty((string) options["cc"]))
				message.CC.Add(new MailAddress((string) options["cc"], null, Encoding.UTF8));
			if (!String.IsNullOrEmpty((string) options["bcc"]))
				message.Bcc.Add(new MailAddress((string) options["bcc"], null, Encoding.UTF8));

			// Relative paths in the body resolve against this base, which always ends in exactly
			// one slash: an application path "/" gives "/", and "/app" gives "/app/".
			var baseUrl = App.Request.ApplicationPath.TrimEnd('/') + "/";
			string body = (string) options["body"];

			if ((string) options["source"] == "file")
			{
				string bodyFile = PathHelper.ToFullPath((string) options["bodyFile"]);
				if (File.Exists(bodyFile))
				{
					// For a template file the base becomes the template's own folder as a site
					// URL, so relative links and images resolve next to the template.
					baseUrl = PathHelper.ToSiteUrl(Path.GetDirectoryName(bodyFile)).TrimEnd('/') + "/";
					body = Parser.ParseTemplate(File.ReadAllText(bodyFile));
				}
				else
					throw new Exception("Mail template doesn't exist. " + bodyFile);
			}

			if ((string) options["contentType"] == "html")
			{
				message.IsBodyHtml = true;
				var images = new Dictionary<string, LinkedResource>();
				if ((bool) options["embedImages"])
				{
					// Any quoted value ending in .jpg, .png or .gif is matched, not only src
					// attributes. Without a leading slash it is resolved against baseUrl, so with
					// base "/app/" the value "logo.png" maps to "/app/logo.png".
					body = Regex.Replace(body, "(?:\"|')([^\"']+\\.(jpg|png|gif))(?:\"|')", match =>
					{
						string path = match.Groups[1].Value;
						string fullPath = App.Server.MapPath((path[0] == '/' ? "" : baseUrl) + path);
						if (File.Exists(fullPath))
						{
							// Resources are keyed by physical path, so an image referenced twice
							// is attached once and both references share one content ID.
							if (!images.ContainsKey(fullPath))
								images.Add(fullPath, new LinkedResource(fullPath, "image/" + match.Groups[2].Value));
							return "\"cid:" + images[fullPath].ContentId + "\"";
						}
						else
						{
							// A missing image is logged to the returned debug list and its path is
							// kept, now in double quotes.
							debug.Add(String.Format("Image ({0}) was not found at {1}", path, fullPath));
							return "\"" + path + "\"";
						}
					}, RegexOptions.IgnoreCase);
				}

				body = Regex.Replace(body, "(href|src)(?:\\s*=\\s*)(?:\"|')([^\"']+)(?:\"|')", match => {
					string attr = match.Groups[1].Value;
					string path = match.Groups[2].Value;

					if (!path.Contains(":"))
						path = "http://" + App.Request.ServerVariables["SERVER_NAME"] + (path[0] == '/' ? "" : baseUrl) + path;

					return attr + "=\"" + path + "\"";
				}, RegexOptions.IgnoreCase);

				// HTML goes out as an alternate view so that the linked images can travel with it;
				// plain text uses Body instead.
				var view = AlternateView.CreateAlternateViewFromString(body, Encoding.UTF8, "text/html");
				foreach (var image in images.Values)
				{
					view.LinkedResources.Add(image);
				}
				message.AlternateViews.Add(view);
			}
			else
			{
				message.Body = body;
			}

			// AttachFiles walks nested arrays recursively, so a single path, an object with a
			// path, or arrays of them all end up attached.
			if (options["attachments"] != null)
				AttachFiles(message, new JArray(options["attachments"]));

			// An importance of 0 means low and 2 means high; 1, the default, and any other number
			// give normal priority.
			switch ((int)options["importance"])
			{
				case 0:
					message.Priority = MailPriority.Low;
					break;
				case 2:
					message.Priority = MailPriority.High;
					break;
				default:
					message.Priority = MailPriority.Normal;
					break;
			}
			// Disposing the message after sending also disposes its attachments and views, which
			// releases the files they opened.
			using (message)
				smtp.Send(message);

			// The list is empty when every referenced image was found.
			return debug;
		}

		private static void AttachFiles(MailMessage message, JArray files)
		{
			foreach (JToken file in files)
			{
				// Objects without a "path" and other token types are skipped without an error.
				if (file.Type == JTokenType.String)
					message.Attachments.Add(new Attachment(PathHelper.ToFullPath((string) file)));
				else if (file.Type == JTokenType.Object && file["path"] != null)
					message.Attachments.Add(new Attachment(PathHelper.ToFullPath((string) file["path"])));
				else if (file.Type == JTokenType.Array)
					AttachFiles(message, (JArray)file);
			}
		}
	}
}
