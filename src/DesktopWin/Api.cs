/*
 * Holds the web interface's request and response shapes: query strings parse into a dictionary
 * that `Q` reads, and replies are built through `Json`, `Raw` or `Error`, all marked no-store.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows.Forms;
namespace DesktopWin;
public sealed record Request(string Method,string Path,Dictionary<string,string> Query,Dictionary<string,string> Headers,byte[] Body){
  public string? Q(string k)=>Query.TryGetValue(k,out var v)?v:null;
  /// <summary>
  /// A '?' prefix and empty pairs are dropped, '+' becomes a space before unescaping (so "%2B"
  /// stays '+'), a bare key maps to "", and repeated keys keep the last value: "?a=1&amp;a=2&amp;b"
  /// gives a="2", b="".
  /// </summary>
  public static Dictionary<string,string> ParseQuery(string? q){var d=new Dictionary<string,string>();foreach(var p in (q??"").TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries)){int j=p.IndexOf('=');var k=Uri.UnescapeDataString((j<0?p:p[..j]).Replace('+',' '));var v=j<0?"":Uri.UnescapeDataString(p[(j+1)..].Replace('+',' '));d[k]=v;}return d;}
}
public sealed class Response{
  public int Status=200;public Dictionary<string,string> Headers=new();public byte[] Body=Array.Empty<byte>();
  public static Response Json(object o,int status=200)=>new(){Status=status,Headers={["Content-Type"]="application/json; charset=utf-8",["Cache-Control"]="no-store"},Body=JsonSerializer.SerializeToUtf8Bytes(o)};
  public static Response Raw(byte[] d,string type,int status=200)=>new(){Status=status,Headers={["Content-Type"]=type,["Cache-Control"]="no-store"},Body=d};
  /// <summary>
  /// Body is `{"error":msg,"code":code}`.
  /// </summary>
  public static Response Error(string msg,int status,string code="error")=>Json(new{error=msg,code},status);
  /// <summary>
  /// Codes not listed fall back to the text "Status".
  /// </summary>
  public static string Reason(int s)=>s switch{200=>"OK",302=>"Found",400=>"Bad Request",403=>"Forbidden",404=>"Not Found",411=>"Length Required",422=>"Unprocessable",500=>"Internal Server Error",501=>"Not Implemented",503=>"Service Unavailable",_=>"Status"};
}
