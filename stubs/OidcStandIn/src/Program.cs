// Stand-in OpenID Connect identity provider, for runs only:
//   dotnet run --project stubs/OidcStandIn -- --url http://127.0.0.1:5099 --client-id airlock
//     --client-secret airlock-secret --user alice --groups airlock-admins
using OidcStandIn;

string Arg(string name, string fallback) =>
    Array.IndexOf(args, name) is int i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

await using var provider = new OidcStandInProvider
{
    ClientId = Arg("--client-id", "airlock"),
    ClientSecret = Arg("--client-secret", "airlock-secret"),
    Username = Arg("--user", "alice"),
    Groups = Arg("--groups", "airlock-admins").Split(',', StringSplitOptions.RemoveEmptyEntries),
};
await provider.StartAsync(Arg("--url", "http://127.0.0.1:5099"));
Console.WriteLine($"OIDC stand-in provider at {provider.Issuer}");
await provider.WaitForShutdownAsync();
