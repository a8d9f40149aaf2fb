/*
 * Keeps string preferences in login-preferences.json under the data folder, loading them once at
 * construction and rewriting the whole file on every Set.
 */
namespace SigortaMasaustu;

internal sealed class LoginPreferences
{
    private readonly string path;
    private Dictionary<string, string> values = [];
    public LoginPreferences(string data)
    {
        path = Path.Combine(data, "login-preferences.json");
        // A missing file or malformed JSON leaves the dictionary empty, and Get then returns an
        // empty string for every key.
        try { if (File.Exists(path)) values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []; }
        catch (System.Text.Json.JsonException) { }
    }
    public string Get(string key) => values.GetValueOrDefault(key, "");
    public void Set(string key, string value)
    {
        values[key] = value;
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(values));
    }
}
