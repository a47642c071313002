/*
 * Holds one sending account's provider, credentials and limit, and derives a case-insensitive
 * lookup key and a display label naming Brevo or else Google.
 */
namespace ObneVio {
internal sealed class EmailAccount {
  public string Provider = "gmail";
  public string Email = "";
  public string Login = "";
  public string Password = "";
  public int Limit = 150;
    public string Key { get { return (Provider ?? "gmail").ToLowerInvariant() + "|" + (Email ?? "").ToLowerInvariant(); } }
    public string ProviderName { get { return Provider == "brevo" ? "Brevo" : "Google"; } }
    public string DisplayName { get { return ProviderName + " · " + Email; } }
    public override string ToString() { return DisplayName; }
  }
}
