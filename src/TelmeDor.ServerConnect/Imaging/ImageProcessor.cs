/*
 * Holds one loaded image per request under a name, released when the request ends, and converts
 * JSON size and offset values into pixel values against that image's width and height. Create must
 * run before Get for the same name within a request, and the Calculate methods then read Width and
 * Height from the wrapped processor.
 */
using TelmeDor.ImageProcessor;
using Newtonsoft.Json.Linq;
using System;
using System.Web;

namespace TelmeDor.ServerConnect.Imaging
{
  public class ImageProcessor : IDisposable
  {
    private TelmeDor.ImageProcessor.ImageProcessor processor;
    private string path;

    private ImageProcessor(string path)
    {
      processor = new TelmeDor.ImageProcessor.ImageProcessor(path, false);
      this.path = path;
    }

    public string Path { get { return path; } }
    public TelmeDor.ImageProcessor.ImageProcessor Processor { get { return processor; } }
    public int Width { get { return processor.Width; } }
    public int Height { get { return processor.Height; } }

    /// <summary>
    /// Stores the wrapper in the request's Items under a prefixed name and hooks EndRequest so that
    /// it is disposed once the request finishes; the handler then unhooks itself, since the
    /// application instance serves later requests too.
    /// </summary>
    public static ImageProcessor Create(string name, string path)
    {
      ImageProcessor ip = new ImageProcessor(path);
      HttpContext.Current.Items["__image__" + name] = ip;
      try
      {
        EventHandler release = null;
        release = (o, e) => { ip.Dispose(); ((HttpApplication)o).EndRequest -= release; };
        HttpContext.Current.ApplicationInstance.EndRequest += release;
      }
      catch (Exception) { }
      return ip;
    }

    public static ImageProcessor Get(string name)
    {
      // Returns the wrapper that Create stored under the same name earlier in the current request.
      return (ImageProcessor)HttpContext.Current.Items["__image__" + name];
    }

    public int CalculateWidth(JToken token)
    {
      int val = 0;
      // A token that is not a plain integer leaves val at 0. Example with Width 800: "50%" gives
      // 400, and -100 gives 700.
      int.TryParse((string)token, out val);
      if (token.Type == JTokenType.String && ((string)token).EndsWith("%"))
      {
        val = (int)(Width * ParsePercent((string)token) / 100);
      }
      if (val < 0)
        val = Width - Math.Abs(val);
      return val;
    }

    public int CalculateHeight(JToken token)
    {
      int val = 0;
      int.TryParse((string)token, out val);
      if (token.Type == JTokenType.String && ((string)token).EndsWith("%"))
      {
        val = (int)(Height * ParsePercent((string)token) / 100);
      }
      if (val < 0)
        val = Height - Math.Abs(val);
      return val;
    }

    public int CalculateX(JToken token, int width)
    {
      int val = 0;
      int.TryParse((string)token, out val);
      // String tokens return from inside this branch, so the negative-offset rule below only
      // applies to numeric tokens. Example with Width 800 and width 200: "center" gives 300, "25%"
      // gives 150, and -50 gives 550.
      if (token.Type == JTokenType.String)
      {
        switch ((string)token)
        {
          case "left":
            val = 0;
            break;
          case "center":
            val = (Width - width) / 2;
            break;
          case "right":
            val = (Width - width);
            break;
          default:
            if (((string)token).EndsWith("%")) {
              val = (int)((Width - width) * ParsePercent((string)token) / 100);
            }
            break;
        }
        return val;
      }
      if (val < 0)
        val = Width - width + val;
      return val;
    }

    public int CalculateY(JToken token, int height)
    {
      int val = 0;
      int.TryParse((string)token, out val);
      if (token.Type == JTokenType.String)
      {
        switch ((string)token)
        {
          case "top":
            val = 0;
            break;
          case "middle":
            val = (Height - height) / 2;
            break;
          case "bottom":
            val = (Height - height);
            break;
          default:
            if (((string)token).EndsWith("%"))
            {
              val = (int)((Height - height) * ParsePercent((string)token) / 100);
            }
            break;
        }
        return val;
      }
      if (val < 0)
        val = Height - height + val;
      return val;
    }

    public double ParsePercent(string percent)
    {
      // Strips trailing percent signs and spaces, and any other text makes Double.Parse throw.
      return Double.Parse(percent.TrimEnd(new char[] { '%', ' ' }));
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~ImageProcessor()
    {
      Dispose(false);
    }

    /// <summary>
    /// Only drops the reference to the wrapped processor, and the finalizer path releases nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        processor = null;
      }
    }
  }
}
