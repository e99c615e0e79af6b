using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Hangfire;
using Hangfire.Storage.Monitoring;
using Microsoft.Extensions.DependencyInjection;

namespace API.Tests;

[Collection("api")]
public class CampaignTests(ApiFixture api)
{
    /// <summary>
    /// There is no offset or "Z" in the output, so the server receives a bare UTC-now-plus-minutes
    /// value with no zone.
    /// </summary>
    private static string At(int minutes) => DateTime.UtcNow.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:ss");

    /// Scheduled Hangfire jobs whose arguments mention the marker, earliest first, once as many as expected are there.
    private async Task<List<KeyValuePair<string, ScheduledJobDto>>> Scheduled(string marker, int expected)
    {
        for (var i = 0; i < 60; i++)
        {
            // Jobs whose Job is null are skipped before their arguments are read.
            var jobs = api.Services.GetRequiredService<JobStorage>().GetMonitoringApi().ScheduledJobs(0, 1000)
                .Where(x => x.Value.Job is not null && JsonSerializer.Serialize(x.Value.Job.Args).Contains(marker)).OrderBy(x => x.Value.EnqueueAt).ToList();
            if (jobs.Count >= expected) return jobs;
            await Task.Delay(500);
        }
        throw new TimeoutException($"No scheduled jobs for {marker}");
    }

    /// <summary>
    /// Requeue moves a scheduled job to the enqueued state, so a worker runs it now rather than at
    /// its due time.
    /// </summary>
    private void RunNow(string jobId) => api.Services.GetRequiredService<IBackgroundJobClient>().Requeue(jobId);

    private static async Task<(long Template, long Group, string[] Emails)> Audience(HttpClient client, string name, int contacts, params string[] replies)
    {
        var template = await TemplateTests.AddTemplate(client, name, replies);
        var group = (await client.PostAsJsonAsync("/api/contact/group", new { workspaceId = 1, name }).Data()).GetInt64();
        var emails = Enumerable.Range(0, contacts).Select(_ => ApiFixture.NewEmail()).ToArray();
        var ids = new List<long>();
        foreach (var email in emails)
            ids.Add((await client.PostAsJsonAsync("/api/contact", new { workspaceId = 1, firstName = "Eve", email, phoneNumber = email }).Data()).GetInt64());
        await client.PostAsJsonAsync("/api/contact/add/group", new { groupId = group, contactIds = ids });
        return (template, group, emails);
    }

    [Fact]
    public async Task Campaign_categories_and_campaign_list()
    {
        var (client, _) = await api.Admin();
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Campaign/category/1", new { name = "Promo" })).StatusCode);
        // Category names are unique regardless of case, so "promo" is refused after "Promo".
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/Campaign/category/1", new { name = "promo" })).StatusCode);
        var category = (await client.GetAsync("/api/Campaign/category/ddl/1").Data())[0].GetProperty("id").GetInt32();
        await client.PutAsJsonAsync($"/api/Campaign/category/{category}/1", new { name = "Sale" });
        Assert.Equal("Sale", (await client.GetAsync($"/api/Campaign/category/{category}").Data()).GetProperty("name").GetString());
        // A deactivated category drops out of the ddl list, but "all" still finds it: "sa" matches
        // "Sale".
        await client.PatchAsync($"/api/Campaign/category/{category}/1/false", null);
        Assert.Equal(0, (await client.GetAsync("/api/Campaign/category/ddl/1").Data()).GetArrayLength());
        Assert.Equal(1, (await client.GetAsync("/api/Campaign/category/all/1?searchTerm=sa").Data()).GetProperty("totalCount").GetInt32());

        var (template, group, _) = await Audience(client, "List", 1);
        var campaign = new { workspaceId = 1, categoryId = category, campaignTypeId = 1, name = "Launch", startDateTime = At(60), endDateTime = At(120), templateId = template, groupIds = new[] { group }, reminderDates = new[] { At(90) } };
        await client.PostAsJsonAsync("/api/Campaign", campaign);
        var id = (await client.GetAsync("/api/Campaign/all/1?campaignTypeId=1").Data()).GetProperty("items")[0].GetProperty("id").GetInt64();
        Assert.Equal(0, (await client.GetAsync("/api/Campaign/all/1?campaignTypeId=2").Data()).GetProperty("totalCount").GetInt32());
        // An anonymous object takes a with-expression, so only the name and the reminders change.
        await client.PutAsJsonAsync($"/api/Campaign/{id}", campaign with { name = "Relaunch", reminderDates = new[] { At(80), At(100) } });
        var saved = await client.GetAsync($"/api/Campaign/{id}").Data();
        Assert.Equal("Relaunch", saved.GetProperty("name").GetString());
        Assert.Equal(2, saved.GetProperty("reminderDates").GetArrayLength());
        Assert.Equal(group, saved.GetProperty("groupIds")[0].GetInt64());
        await client.PutAsync($"/api/Campaign/1/{id}/active/false", null);
        Assert.False((await client.GetAsync($"/api/Campaign/{id}").Data()).GetProperty("isActive").GetBoolean());
        await client.DeleteAsJsonAsync("/api/Campaign/1", new[] { id });
        Assert.Equal(0, (await client.GetAsync("/api/Campaign/all/1").Data()).GetProperty("totalCount").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsJsonAsync("/api/Campaign/category/1", new[] { category })).StatusCode);
    }

    [Fact]
    public async Task Regular_campaign_mails_its_group_at_the_start_and_each_reminder()
    {
        var (client, adminEmail) = await api.Admin();
        var tenantId = (await client.GetAsync("/api/me").Data()).GetProperty("organization").GetProperty("id").GetString()!;
        var (template, group, emails) = await Audience(client, "News", 2);
        var campaign = new { workspaceId = 1, categoryId = 1, campaignTypeId = 1, name = "Launch", startDateTime = At(1), endDateTime = At(60), templateId = template, groupIds = new[] { group }, reminderDates = new[] { At(2) } };
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Campaign", campaign)).StatusCode);
        Assert.Contains("Launch", await api.Mail(adminEmail, "Campaign Created Successfully"));

        // Each contact has two jobs, the start and the reminder at At(2). Running both now means
        // each contact receives the subject twice, hence count 2.
        foreach (var job in await Scheduled(emails[0], 2)) RunNow(job.Key);
        foreach (var email in emails) Assert.Contains("News body", await api.Mail(email, "News subject", 2));

        // Runs the earliest job that carries the tenant id. Status is then awaited for up to 10
        // seconds while it is still null.
        RunNow((await Scheduled(tenantId, 2))[0].Key);
        var id = (await client.GetAsync("/api/Campaign/all/1").Data()).GetProperty("items")[0].GetProperty("id").GetInt64();
        for (var i = 0; i < 20 && (await client.GetAsync($"/api/Campaign/{id}").Data()).GetProperty("status").ValueKind == JsonValueKind.Null; i++) await Task.Delay(500);
        Assert.Equal(0, (await client.GetAsync($"/api/Campaign/{id}").Data()).GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Automated_campaign_follows_the_feedback_link()
    {
        var (client, _) = await api.Admin();
        var (question, group, emails) = await Audience(client, "Question", 1, "Yes", "No");
        var glad = await TemplateTests.AddTemplate(client, "Glad");
        var yes = (await client.GetAsync($"/api/Template/{question}/1/1").Data()).GetProperty("replyTypes")[0].GetProperty("id").GetInt64();
        // The child template is sent when a contact answers the question with the "Yes" reply.
        await client.PostAsJsonAsync("/api/Workflow", new { workspaceId = 1, name = "Survey", root = new { templateId = question, children = new[] { new { templateId = glad, replyTypeId = yes } } } });
        var workflow = (await client.GetAsync("/api/Workflow/ddl/1").Data())[0].GetProperty("id").GetInt64();
        var campaign = new { workspaceId = 1, categoryId = 1, campaignTypeId = 2, name = "Survey", startDateTime = At(1), endDateTime = At(600), workflowId = workflow, groupIds = new[] { group }, reminderDates = new[] { At(300) } };
        await client.PostAsJsonAsync("/api/Campaign", campaign);

        // Two jobs exist for the contact, the start and the reminder at At(300). Only the start is
        // run.
        var jobs = await Scheduled(emails[0], 2);
        RunNow(jobs[0].Key);
        var mail = await api.Mail(emails[0], "Question subject");
        // Only the path and query of the "Yes" link are requested, so the call reaches the
        // in-memory server whatever host the link names.
        var link = new Uri(Regex.Match(mail, "href=\"([^\"]+)\">Yes<").Groups[1].Value);
        var page = await api.CreateClient().GetStringAsync(link.PathAndQuery);
        Assert.Contains("Thank you", page);

        Assert.Contains("Glad body", await api.Mail(emails[0], "Glad subject"));
        using var connection = api.Services.GetRequiredService<JobStorage>().GetConnection();
        // The answer should cancel the pending reminder. Waits up to 10 seconds for its state to
        // become "Deleted".
        for (var i = 0; i < 20 && connection.GetStateData(jobs[1].Key).Name != "Deleted"; i++) await Task.Delay(500);
        Assert.Equal("Deleted", connection.GetStateData(jobs[1].Key).Name);
    }

    [Fact]
    public async Task Records_of_another_tenant_are_not_found_by_id()
    {
        var (client, _) = await api.Admin();
        var (template, group, _) = await Audience(client, "Mine", 1);
        await client.PostAsJsonAsync("/api/Template/category", new { workspaceId = 1, name = "Mine" });
        var templateCategory = (await client.GetAsync("/api/Template/category/ddl/1").Data())[0].GetProperty("id").GetInt32();
        await client.PostAsJsonAsync("/api/Campaign/category/1", new { name = "Mine" });
        var campaignCategory = (await client.GetAsync("/api/Campaign/category/ddl/1").Data())[0].GetProperty("id").GetInt32();
        await client.PostAsJsonAsync("/api/Workflow", new { workspaceId = 1, name = "Mine", root = new { templateId = template } });
        var workflow = (await client.GetAsync("/api/Workflow/ddl/1").Data())[0].GetProperty("id").GetInt64();
        await client.PostAsJsonAsync("/api/Campaign", new { workspaceId = 1, categoryId = campaignCategory, campaignTypeId = 1, name = "Mine", startDateTime = At(60), endDateTime = At(120), templateId = template, groupIds = new[] { group }, reminderDates = Array.Empty<string>() });
        var campaign = (await client.GetAsync("/api/Campaign/all/1").Data()).GetProperty("items")[0].GetProperty("id").GetInt64();

        var (other, _) = await api.Admin();
        foreach (var url in new[] { $"/api/Template/category/{templateCategory}", $"/api/Campaign/category/{campaignCategory}", $"/api/contact/group/{group}", $"/api/Campaign/{campaign}" })
            Assert.Equal(JsonValueKind.Null, (await other.GetAsync(url).Data()).ValueKind);
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/api/Workflow/{workflow}")).StatusCode);
        var contact = (await other.PostAsJsonAsync("/api/contact", new { workspaceId = 1, firstName = "Mal", email = ApiFixture.NewEmail(), phoneNumber = "1" }).Data()).GetInt64();
        // The other tenant adds its own contact to this group, and the owner's group must still
        // hold only its single contact.
        await other.PostAsJsonAsync("/api/contact/add/group", new { groupId = group, contactIds = new[] { contact } });
        Assert.Single((await client.GetAsync($"/api/contact/group/{group}").Data()).GetProperty("contacts").EnumerateArray());
    }
}
