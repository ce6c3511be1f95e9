/*
 * Reads typed values out of a gate's JSON config and compares version strings part by part as
 * numbers, with missing trailing parts counting as zero.
 */
using System.Globalization;
using System.Text.Json;
namespace LocalInference.RuntimeSelection;
/// <summary>
/// Each reader returns null when Config is null, the key is absent or the JSON kind differs; Int64
/// also returns null for fractional or out-of-range numbers.
/// </summary>
internal static class GateConfig{public static string? String(RuntimeGate g,string n)=>g.Config?.TryGetValue(n,out var v)==true&&v.ValueKind==JsonValueKind.String?v.GetString():null; public static long? Int64(RuntimeGate g,string n)=>g.Config?.TryGetValue(n,out var v)==true&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt64(out var x)?x:null; public static double? Double(RuntimeGate g,string n)=>g.Config?.TryGetValue(n,out var v)==true&&v.ValueKind==JsonValueKind.Number?v.GetDouble():null;}
/// <summary>
/// TryParse keeps each segment's leading digits and stops at the first segment with none, so
/// "2.1rc-beta" gives [2,1]; it fails on int overflow or no parts. CompareTo pads with zeros,
/// making 1.2 equal 1.2.0.
/// </summary>
internal sealed class ComparableVersion:IComparable<ComparableVersion>{private readonly int[] _parts;private ComparableVersion(int[] p){_parts=p;}public static bool TryParse(string input,out ComparableVersion? version){var parts=new List<int>();foreach(var part in input.Split(['.','-','_',' '],StringSplitOptions.RemoveEmptyEntries)){var digits=new string(part.TakeWhile(char.IsDigit).ToArray());if(digits.Length==0)break;if(!int.TryParse(digits,NumberStyles.None,CultureInfo.InvariantCulture,out var number)){version=null;return false;}parts.Add(number);}version=new ComparableVersion(parts.ToArray());return parts.Count>0;}public int CompareTo(ComparableVersion? other){if(other is null)return 1;for(var i=0;i<Math.Max(_parts.Length,other._parts.Length);i++){var c=(i<_parts.Length?_parts[i]:0).CompareTo(i<other._parts.Length?other._parts[i]:0);if(c!=0)return c;}return 0;}}
