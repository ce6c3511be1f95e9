/*
 * Evaluates a tree of resolver conditions against a resolution context. Evaluate sends logical
 * nodes to Logical, which calls back into Evaluate for each child. Leaf nodes read a path through
 * the accessor, convert the JSON operand, and apply the named operator in Compare. Conversion and
 * type errors are returned as WrongType failures, so a caller can tell "no match" apart from
 * "could not evaluate".
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace LocalInference.RuntimeSelection;
public sealed class ConditionEvaluator(IResolutionPathAccessor? accessor=null):IConditionEvaluator{private readonly IResolutionPathAccessor _accessor=accessor??new ResolutionPathAccessor();
/// <summary>
/// Node forms are tried in the order All, Any, Not, then leaf, so the first form that is set wins.
/// Not flips only successful results and passes failures through. exists and notExists never fail
/// on a missing path, and both treat a found null as absent. Every other operator fails with the
/// accessor's error code when the path is missing, or with MissingOperand when no value is given.
/// </summary>
public ConditionEvaluationResult Evaluate(ResolverConditionExpression x,ResolutionContext context){if(x.All is not null)return Logical(x.All,context,true);if(x.Any is not null)return Logical(x.Any,context,false);if(x.Not is not null){var n=Evaluate(x.Not,context);return n.Succeeded?ConditionEvaluationResult.Match(!n.Matched):n;}if(x.Path is null||x.Op is null)return ConditionEvaluationResult.Failure("InvalidCondition","Condition has no valid form.");var access=_accessor.Access(context,x.Path);if(x.Op=="exists")return ConditionEvaluationResult.Match(access.Found&&access.Value is not null);if(x.Op=="notExists")return ConditionEvaluationResult.Match(!access.Found||access.Value is null);if(!access.Found)return ConditionEvaluationResult.Failure(access.ErrorCode??"MissingValue","Path '"+x.Path+"' is unavailable.");if(x.Value is null)return ConditionEvaluationResult.Failure("MissingOperand","Operator '"+x.Op+"' requires a value.");try{return ConditionEvaluationResult.Match(Compare(access.Value,x.Op,x.Value.Value));}catch(Exception e)when(e is InvalidOperationException||e is FormatException||e is ArgumentException||e is OverflowException){return ConditionEvaluationResult.Failure("WrongType",$"Values at '{x.Path}' are incompatible with '{x.Op}'.");}}
/// <summary>
/// All stops at the first false and Any stops at the first true. A child failure met before that
/// point is returned as is. With no early exit the result equals the mode: All of [true,true] gives
/// true, and Any of [false,false] gives false.
/// </summary>
private ConditionEvaluationResult Logical(IReadOnlyList<ResolverConditionExpression> children,ResolutionContext c,bool all){if(children.Count==0)return ConditionEvaluationResult.Failure("InvalidCondition","Logical expressions cannot be empty.");foreach(var child in children){var r=Evaluate(child,c);if(!r.Succeeded)return r;if(all&&!r.Matched)return ConditionEvaluationResult.Match(false);if(!all&&r.Matched)return ConditionEvaluationResult.Match(true);}return ConditionEvaluationResult.Match(all);}
/// <summary>
/// JSON arrays become object arrays and objects become raw text. Ordering operators need numbers on
/// both sides, and in and notIn need an array operand. An unknown operator throws, which Evaluate
/// reports as WrongType.
/// </summary>
private static bool Compare(object? actual,string op,JsonElement e){object? expected=e.ValueKind switch{JsonValueKind.Null=>null,JsonValueKind.String=>e.GetString(),JsonValueKind.Number=>e.GetDouble(),JsonValueKind.True=>true,JsonValueKind.False=>false,JsonValueKind.Array=>e.EnumerateArray().Select(ToScalar).ToArray(),_=>e.GetRawText()};return op switch{"equals"=>Equal(actual,expected),"notEquals"=>!Equal(actual,expected),"in"=>AsItems(expected).Any(x=>Equal(actual,x)),"notIn"=>!AsItems(expected).Any(x=>Equal(actual,x)),"gt"=>Numeric(actual)>Numeric(expected),"gte"=>Numeric(actual)>=Numeric(expected),"lt"=>Numeric(actual)<Numeric(expected),"lte"=>Numeric(actual)<=Numeric(expected),"contains"=>Contains(actual,expected),"startsWith"=>String(actual).StartsWith(String(expected),StringComparison.Ordinal),"matchesRegex"=>Regex.IsMatch(String(actual),String(expected),RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(250)),"versionAtLeast"=>VersionOf(actual)>=VersionOf(expected),"versionBelow"=>VersionOf(actual)<VersionOf(expected),"semverSatisfies"=>SemverSatisfies(VersionOf(actual),String(expected)),_=>throw new InvalidOperationException("Unknown operator.")};}
private static object? ToScalar(JsonElement x)=>x.ValueKind switch{JsonValueKind.String=>x.GetString(),JsonValueKind.Number=>x.GetDouble(),JsonValueKind.True=>true,JsonValueKind.False=>false,JsonValueKind.Null=>null,_=>x.GetRawText()};
private static IEnumerable<object?> AsItems(object? x)=>x as IEnumerable<object?>??throw new InvalidOperationException();
/// <summary>
/// Any two numbers compare as doubles, so int 8 equals JSON 8. If either side is a string, both
/// must be strings, and they compare case-insensitively.
/// </summary>
private static bool Equal(object? a,object? b){if(a is null||b is null)return a is null&&b is null;if(IsNumber(a)&&IsNumber(b))return Numeric(a)==Numeric(b);if(a is string||b is string)return string.Equals(String(a),String(b),StringComparison.OrdinalIgnoreCase);return a.Equals(b);}
private static bool IsNumber(object? x)=>x is byte||x is sbyte||x is short||x is ushort||x is int||x is uint||x is long||x is ulong||x is float||x is double||x is decimal;
private static double Numeric(object? x)=>x is null||!IsNumber(x)?throw new InvalidOperationException():Convert.ToDouble(x,System.Globalization.CultureInfo.InvariantCulture);
private static string String(object? x)=>x as string??throw new InvalidOperationException();
/// <summary>
/// Strings are checked first because a string is also enumerable. A list matches when any element
/// equals the value under Equal's rules.
/// </summary>
private static bool Contains(object? actual,object? value){if(actual is string s)return s.Contains(String(value),StringComparison.Ordinal);if(actual is System.Collections.IEnumerable e)return e.Cast<object?>().Any(x=>Equal(x,value));throw new InvalidOperationException();}
/// <summary>
/// Drops any pre-release or build suffix and pads to three parts: '2' becomes '2.0.0' and '1.4-rc'
/// becomes '1.4.0'.
/// </summary>
private static Version VersionOf(object? x){var core=String(x).Split(['-','+'])[0];var parts=core.Split('.');for(var count=parts.Length;count<3;count++)core+=".0";return Version.Parse(core);}
/// <summary>
/// Space-separated atoms must all hold. Two-character operators are checked before one-character
/// ones, so '&gt;=' is not read as '&gt;'. A bare atom means equality. For 1.5.0, the range
/// '&gt;=1.2 &lt;2' returns true.
/// </summary>
private static bool SemverSatisfies(Version version,string range){foreach(var atom in range.Split(' ',StringSplitOptions.RemoveEmptyEntries)){bool ok;if(atom.StartsWith(">="))ok=version>=VersionOf(atom[2..]);else if(atom.StartsWith("<="))ok=version<=VersionOf(atom[2..]);else if(atom.StartsWith(">"))ok=version>VersionOf(atom[1..]);else if(atom.StartsWith("<"))ok=version<VersionOf(atom[1..]);else if(atom.StartsWith("="))ok=version==VersionOf(atom[1..]);else ok=version==VersionOf(atom);if(!ok)return false;}return true;}}
