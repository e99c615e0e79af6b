using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace API.Tests;

[Collection("api")]
public class ProfileTests(ApiFixture api)
{
    /// <summary>
    /// The content type is always image/png, so the rejections below rest on the file name alone.
    /// </summary>
    private static MultipartFormDataContent Photo(string fileName, byte[] bytes)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        return new MultipartFormDataContent { { file, "Photo", fileName } };
    }

    [Fact]
    public async Task Profile_update_checks_the_current_password()
    {
        var (client, email) = await api.Admin();
        var profile = new { firstName = "Ann", lastName = "Smith", phone = "123", currentPassword = "wrong", newPassword = "NewPassw0rd!", confirmNewPassword = "NewPassw0rd!" };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/profile", profile)).StatusCode);
        var weak = profile with { currentPassword = "Passw0rd!", newPassword = "abc", confirmNewPassword = "abc" };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/profile", weak)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/profile", profile with { currentPassword = "Passw0rd!" })).StatusCode);
        Assert.Equal("Smith", (await client.GetAsync("/api/me").Data()).GetProperty("lastName").GetString());
        // The new password gets as far as the two-step prompt. Only the presence of that property
        // is checked.
        Assert.True((await api.Login(email, "NewPassw0rd!")).TryGetProperty("twostepAuthRequired", out _));
    }

    [Fact]
    public async Task Profile_photo_is_stored_and_replaced()
    {
        var (client, _) = await api.Admin();
        var name = Guid.NewGuid().ToString("N");
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/profile/image", Photo($"{name}-1.png", "first"u8.ToArray()))).StatusCode);
        var first = (await client.GetAsync("/api/me").Data()).GetProperty("photo").GetString()!;
        using var web = new HttpClient();
        // A plain HttpClient is used, not the test server, so the stored photo URL must be
        // absolute and reachable.
        Assert.Equal("first", await web.GetStringAsync(first));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/profile/image", Photo($"{name}-2.png", "second"u8.ToArray()))).StatusCode);
        var second = (await client.GetAsync("/api/me").Data()).GetProperty("photo").GetString()!;
        Assert.Equal("second", await web.GetStringAsync(second));
        // Replacing the photo removes the earlier file.
        Assert.Equal(HttpStatusCode.NotFound, (await web.GetAsync(first)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/profile/image", Photo($"{name}.txt", "text"u8.ToArray()))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/api/profile/image", Photo(name, "text"u8.ToArray()))).StatusCode);

        var (other, _) = await api.Admin();
        // Another user uploading the same file name must not overwrite this user's file.
        await other.PostAsync("/api/profile/image", Photo($"{name}-2.png", "other"u8.ToArray()));
        Assert.Equal("second", await web.GetStringAsync(second));
    }

    [Fact]
    public async Task Google_sign_in_refuses_a_token_google_did_not_sign()
    {
        // The token has a JWT shape, but Google never signed it, so the server must answer 401
        // with this message.
        var res = await api.CreateClient().PostAsJsonAsync("/api/auth/login-google", new { token = "eyJhbGciOiJSUzI1NiJ9.eyJlbWFpbCI6ImFAYi5jIn0.c2ln" });
        Assert.Equal(HttpStatusCode.Unauthorized, res.StatusCode);
        Assert.Equal("Google authentication failed.", (await res.Json()).GetProperty("message").GetString());
    }
}
