using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace API.Tests;

/// <summary>
/// All test classes in the "api" collection share this one host and database, so each test isolates
/// itself by registering a new organization under a unique email.
/// </summary>
public class ApiFixture : WebApplicationFactory<Program>
{
    private const string Db = "Host=localhost;Port=5432;Database=emailcampaign_test;Username=postgres;Password=postgres";
    /// <summary>
    /// Static, so every fixture instance shares this one client. Maildev lists every mail it has
    /// received, so each lookup filters by subject and recipient.
    /// </summary>
    private static readonly HttpClient MailDev = new() { BaseAddress = new Uri("http://127.0.0.1:1080") };

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("ConnectionStrings:DefaultConnection", Db);

    /// The API runs from its own folder, as the README starts it (the sample download reads the current directory).
    protected override IHost CreateHost(IHostBuilder builder)
    {
        var host = base.CreateHost(builder);
        // This sets the current directory for the whole test process, not only for this host.
        Directory.SetCurrentDirectory(host.Services.GetRequiredService<IHostEnvironment>().ContentRootPath);
        return host;
    }

    /// Waits for the mail with this subject to reach maildev and returns its HTML.
    public async Task<string> Mail(string to, string subject, int count = 1)
    {
        // Polls 60 times with 500 ms pauses, about 30 seconds in all, before it gives up.
        for (var i = 0; i < 60; i++)
        {
            // Only the first "to" address is compared, so a mail to several recipients matches
            // only its first one.
            var mails = (await MailDev.GetFromJsonAsync<JsonElement>("/email")).EnumerateArray()
                .Where(x => x.GetProperty("subject").GetString() == subject && x.GetProperty("to")[0].GetProperty("address").GetString() == to).ToList();
            // count selects the nth matching mail. With count = 2 the loop waits until two have
            // arrived, then returns the second.
            if (mails.Count >= count) return mails[count - 1].GetProperty("html").GetString()!;
            await Task.Delay(500);
        }
        throw new TimeoutException($"No mail '{subject}' to {to}");
    }

    /// <summary>
    /// Takes the first value after key=, stopping at a quote or an ampersand, and unescapes it.
    /// With no match, Groups[1].Value is empty, so an empty string is returned.
    /// </summary>
    public static string Link(string html, string key = "token") => Uri.UnescapeDataString(Regex.Match(html, key + "=([^\"&]+)").Groups[1].Value);

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so every call yields an address that no
    /// earlier test has used.
    /// </summary>
    public static string NewEmail() => $"u{Guid.NewGuid():N}@example.com";

    public async Task<JsonElement> Login(string email, string password)
    {
        var res = await CreateClient().PostAsJsonAsync("/api/auth/login", new { email, password });
        return (await res.Json()).GetProperty("data");
    }

    public HttpClient Client(string accessToken)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// Registers an organization, verifies it through the mailed link and returns the admin's client.
    public async Task<(HttpClient Client, string Email)> Admin()
    {
        var email = NewEmail();
        await CreateClient().PostAsJsonAsync("/api/auth/register", new { firstName = "Ann", lastName = "Admin", email, password = "Passw0rd!", organizationName = "Acme" });
        await CreateClient().PutAsJsonAsync("/api/auth/verify-account", new { token = Link(await Mail(email, "Email Confirmation")) });
        // The login body nests its result twice, so the token sits at data.data.accessToken.
        var login = await Login(email, "Passw0rd!");
        return (Client(login.GetProperty("data").GetProperty("accessToken").GetString()!), email);
    }

    /// Adds a workspace and verifies it with the mailed code.
    public async Task<long> Workspace(HttpClient client, string email)
    {
        var id = (await client.PostAsJsonAsync("/api/workspace", new { name = "Sales", email }).Data()).GetProperty("id").GetInt64();
        // The first six-digit run anywhere in the mail HTML is taken as the code.
        var code = Regex.Match(await Mail(email, "Workspace Email Confirmation"), @"\d{6}").Value;
        await client.PatchAsJsonAsync($"/api/workspace/verify-email/{id}", new { code, name = "Sales" });
        return id;
    }

    /// Invites a member with a new role; the member sets a password from the mailed link and logs in.
    public async Task<(HttpClient Client, string Id, string Email)> Member(HttpClient admin)
    {
        var email = NewEmail();
        // The role is named after the member's email, so the search on the next line finds exactly
        // this role.
        await admin.PostAsJsonAsync("/api/roles", new { name = email, roleAccess = new[] { new { module = "Contact", isView = true } } });
        var roleId = (await admin.GetAsync($"/api/roles?searchTerm={email}").Data()).GetProperty("items")[0].GetProperty("id").GetString();
        await admin.PostAsJsonAsync("/api/team", new { firstName = "Bob", lastName = "Lee", email, roleId });
        var res = await CreateClient().PostAsJsonAsync("/api/auth/set-password", new { token = Link(await Mail(email, "Email Confirmation")), password = "Passw0rd!" });
        Assert.Equal(System.Net.HttpStatusCode.OK, res.StatusCode);
        var token = (await Login(email, "Passw0rd!")).GetProperty("data").GetProperty("accessToken").GetString()!;
        // The claim type is matched by suffix, so both the short name and the full claim URI are
        // accepted.
        var id = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(token).Claims.First(x => x.Type.EndsWith("nameidentifier")).Value;
        return (Client(token), id, email);
    }
}

public static class HttpExtensions
{
    public static async Task<JsonElement> Json(this HttpResponseMessage response) => await response.Content.ReadFromJsonAsync<JsonElement>();

    public static Task<HttpResponseMessage> DeleteAsJsonAsync(this HttpClient client, string url, object body) =>
        client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, url) { Content = JsonContent.Create(body) });

    /// <summary>
    /// Awaits the request itself, so calls can chain straight off PostAsJsonAsync. It throws if the
    /// body has no "data" property.
    /// </summary>
    public static async Task<JsonElement> Data(this Task<HttpResponseMessage> response) => (await (await response).Json()).GetProperty("data");
}

/// <summary>
/// Classes marked [Collection("api")] share one ApiFixture and do not run in parallel with each
/// other.
/// </summary>
[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture> { }
