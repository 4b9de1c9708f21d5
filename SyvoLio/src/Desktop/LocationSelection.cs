/*
 * Turns a game's saved location preference into a connection request and a display label. Choice
 * falls back to "auto" unless the saved id is among the supported ones. Request then sends either
 * that fixed location id or a candidate order, never both.
 */
namespace SyvoLio.Desktop;
static class LocationSelection {
  static readonly Dictionary<string,string> Countries=new(){
    ["DE"]="Germany",["FR"]="France",["GB"]="United Kingdom",["NL"]="Netherlands",["US"]="United States",
    ["EG"]="Egypt",["AE"]="United Arab Emirates",["SA"]="Saudi Arabia",["TR"]="Turkey",["IT"]="Italy",
    ["ES"]="Spain",["PL"]="Poland",["SE"]="Sweden",["FI"]="Finland"};
  public static string Label(string name,string city,string country)=>
    string.IsNullOrWhiteSpace(name)?city+", "+Countries.GetValueOrDefault(country??"",country??""):name.Trim();
  public static string Text(string label,string mode)=>label+" · "+(mode=="manual"?"Chosen":"Automatic")+" location";
  public static string Choice(IReadOnlyDictionary<string,string> preferences,string game,IEnumerable<string> supported)=>
    preferences.TryGetValue(game,out var chosen)&&supported.Contains(chosen)?chosen:"auto";
  /// <summary>
  /// Auto mode deduplicates the order and keeps its first 20 entries; manual mode sends a null
  /// order.
  /// </summary>
  public static object Request(string game,string device,string choice,IEnumerable<string> order)=>new{
    game,protocol="shadowsocks-2022",device,mode=choice=="auto"?"auto":"manual",
    locationId=choice=="auto"?null:choice,locationOrder=choice=="auto"?order.Distinct().Take(20).ToArray():null};
}
