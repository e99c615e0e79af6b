using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;

namespace API.Tests;

/// <summary>
/// All tests share one ApiFixture instance.
/// </summary>
[Collection("api")]
public class AccountTests(ApiFixture api)
{
    [Fact]
    public async Task Register_verify_and_login()
    {
        var client = api.CreateClient();
        var email = ApiFixture.NewEmail();
        var res = await client.PostAsJsonAsync("/api/auth/register", new { firstName = "Ann", lastName = "Lee", email, password = "Passw0rd!", organizationName = "Acme" });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var token = ApiFixture.Link(await api.Mail(email, "Email Confirmation"));

        Assert.Contains("verify", (await api.Login(email, "Passw0rd!")).GetProperty("message").GetString());
        // Replacing the last four characters keeps the length but must make the token invalid.
        res = await client.PutAsJsonAsync("/api/auth/verify-account", new { token = token[..^4] + "AAAA" });
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        res = await client.PutAsJsonAsync("/api/auth/verify-account", new { token });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);

        Assert.Equal("Email or password is incorrect", (await api.Login(email, "wrong")).GetProperty("message").GetString());
        var tokens = (await api.Login(email, "Passw0rd!")).GetProperty("data");
        Assert.False(string.IsNullOrEmpty(tokens.GetProperty("refreshToken").GetString()));
        var claims = new JwtSecurityTokenHandler().ReadJwtToken(tokens.GetProperty("accessToken").GetString()).Claims;
        Assert.Contains(claims, x => x.Type == ClaimTypes.Role && x.Value == "Admin");
    }

    [Fact]
    public async Task Logout_refuses_the_token_afterwards()
    {
        var (client, _) = await api.Admin();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/settings")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/auth/logout", null)).StatusCode);
        // The same bearer token is refused after logout.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/settings")).StatusCode);
    }

    [Fact]
    public async Task Refresh_token_is_swapped_once()
    {
        var (_, email) = await api.Admin();
        var refreshToken = (await api.Login(email, "Passw0rd!")).GetProperty("data").GetProperty("refreshToken").GetString();
        var client = api.CreateClient();
        var res = await client.PostAsJsonAsync("/api/auth/refreshToken", new { refreshToken });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.NotNull((await res.Json()).GetProperty("data").GetProperty("data").GetProperty("accessToken").GetString());
        // A refresh token works once. Reusing it or sending an unknown one gives 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/refreshToken", new { refreshToken })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/refreshToken", new { refreshToken = "unknown" })).StatusCode);
    }

    [Fact]
    public async Task Forgot_reset_and_change_password()
    {
        var (admin, email) = await api.Admin();
        var client = api.CreateClient();
        await client.PostAsJsonAsync("/api/auth/forgot-password", new { email });
        var token = ApiFixture.Link(await api.Mail(email, "Reset Password"));
        var res = await client.PostAsJsonAsync("/api/auth/reset-password", new { token, password = "NewPassw0rd!" });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Contains("/auth/login", await api.Mail(email, "Password reset"));
        // After a reset, login asks for the second step, so success is checked by that property
        // rather than by tokens.
        Assert.True((await api.Login(email, "NewPassw0rd!")).TryGetProperty("twostepAuthRequired", out _));

        var change = $"/api/auth/changePassword?email={email}&newPassword=Third0ne!";
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync(change, null)).StatusCode);
        // Another account's admin is refused with 400, not 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await (await api.Admin()).Client.PostAsync(change, null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync(change, null)).StatusCode);
        Assert.True((await api.Login(email, "Third0ne!")).TryGetProperty("twostepAuthRequired", out _));
    }

    [Fact]
    public async Task Organization_and_settings_update()
    {
        var (client, _) = await api.Admin();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/organization", new { name = "Acme Ltd" })).StatusCode);
        Assert.Equal("Acme Ltd", (await client.GetAsync("/api/me").Data()).GetProperty("organization").GetProperty("name").GetString());

        Assert.True((await client.GetAsync("/api/settings/ddl").Data()).GetArrayLength() > 0);
        // A new account starts in UTC.
        Assert.Equal("UTC", (await client.GetAsync("/api/settings").Data()).GetProperty("timezone").GetString());
        var data = await client.PostAsJsonAsync("/api/settings", new { dateFormat = "dd/MM/yyyy", timeFormat = "HH:mm", timezone = "Europe/Paris" }).Data();
        // Saving settings returns a new access token carrying the changed values.
        var claims = new JwtSecurityTokenHandler().ReadJwtToken(data.GetProperty("response").GetProperty("accessToken").GetString()).Claims;
        Assert.Contains(claims, x => x.Type == "urn:Timezone" && x.Value == "Europe/Paris");
        // Date and time formats are joined with one space, as in DateFormatter.Get.
        Assert.Contains(claims, x => x.Type == "urn:DateTimeFormat" && x.Value == "dd/MM/yyyy HH:mm");
    }

    [Fact]
    public async Task Roles_add_list_update_delete()
    {
        var (client, _) = await api.Admin();
        Assert.True((await client.GetAsync("/api/roles/access").Data()).GetArrayLength() > 0);
        var role = new { name = "Editor", roleAccess = new[] { new { module = "Contact", isView = true } } };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/roles", role)).StatusCode);
        var duplicate = await client.PostAsJsonAsync("/api/roles", role with { name = "editor" });
        // The duplicate check ignores case, and the message comes back in the body.
        Assert.Equal("Role already exist", (await duplicate.Json()).GetProperty("data").GetProperty("message").GetString());

        var page = await client.GetAsync("/api/roles?searchTerm=edit").Data();
        Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
        var id = page.GetProperty("items")[0].GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync($"/api/roles/{id}", role with { name = "Writer" })).StatusCode);
        Assert.Equal("Writer", (await client.GetAsync("/api/roles/ddl").Data())[0].GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsJsonAsync("/api/roles", new[] { id })).StatusCode);
        // After deletion no role is left in the list.
        Assert.Equal(0, (await client.GetAsync("/api/roles/ddl").Data()).GetArrayLength());
    }

    [Fact]
    public async Task Test_email_is_sent()
    {
        var email = ApiFixture.NewEmail();
        // The test email endpoint requires authentication.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.CreateClient().GetAsync($"/api/test/email?email={email}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await (await api.Admin()).Client.GetAsync($"/api/test/email?email={email}")).StatusCode);
        Assert.Contains("test email", await api.Mail(email, "Test"));
    }
}
