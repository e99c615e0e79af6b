using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Models;
using Models.Db.Users;
using Models.Dto;
using Models.Dto.Auth;
using Models.VM;

namespace Infrastructure.Services.Implementation
{
    public class TenantService(AppDbContext db) : ITenantService
    {
        public async Task<Guid> Add(Tenant tenant)
        {
            db.Tenants.Add(tenant);
            await db.SaveChangesAsync();
            return tenant.Id;
        }

        public async Task<bool> Update(Guid tenantId, OrganizationVM vm)
        {
            var tenant = await db.Tenants.FindAsync(tenantId);
            if (tenant is null) return false;
            tenant.Name = vm.Name;
            return await db.SaveChangesAsync() >= 0;
        }
    }

    public class SettingService(AppDbContext db) : ISettingService
    {
        public SettingsVM GetDefaultValues() => new() { DateFormat = "MM/dd/yyyy", TimeFormat = "hh:mm tt", Timezone = "UTC" };

        public async Task<bool> Update(string userId, SettingsVM vm)
        {
            var setting = await db.Settings.FirstOrDefaultAsync(x => x.UserId == userId);
            if (setting is null) db.Settings.Add(setting = new Setting { UserId = userId });
            setting.DateFormat = vm.DateFormat;
            setting.TimeFormat = vm.TimeFormat;
            setting.Timezone = vm.Timezone;
            return await db.SaveChangesAsync() >= 0;
        }

        public Task<SettingsVM?> Get(string userId) =>
            db.Settings.Where(x => x.UserId == userId)
                .Select(x => new SettingsVM { DateFormat = x.DateFormat, TimeFormat = x.TimeFormat, Timezone = x.Timezone })
                .FirstOrDefaultAsync();

        public async Task<SettingsVM> GetTenantTimezone(Guid tenantId)
        {
            var adminId = await db.Users.Where(x => x.TenantId == tenantId && x.ParentId == null).Select(x => x.Id).FirstOrDefaultAsync();
            return await Get(adminId ?? "") ?? GetDefaultValues();
        }
    }

    public class AuthTokenService(AppDbContext db) : IAuthTokenService
    {
        public async Task<AuthToken> CreateTokens(string userId, int refreshTokenExpiryDays, JwTokenPayLoad payLoad)
        {
            var parentId = await db.Users.Where(x => x.Id == userId).Select(x => x.ParentId).FirstOrDefaultAsync();
            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, payLoad.UserId),
                new(ClaimTypes.Name, payLoad.UserName),
                new(ClaimTypes.Email, payLoad.UserEmail),
                new("urn:TenantId", payLoad.TenantId.ToString()),
                new("urn:Timezone", payLoad.Timezone ?? ""),
                new("urn:DateTimeFormat", payLoad.DateTimeFormat ?? ""),
                new("urn:ParentId", parentId ?? ""),
            };
            claims.AddRange(payLoad.Roles.Select(role => new Claim(ClaimTypes.Role, role)));
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(payLoad.JwtKey));
            var jwt = new JwtSecurityToken(payLoad.Issuer, payLoad.Audience, claims, expires: DateTime.UtcNow.AddHours(payLoad.Expiry),
                signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));

            var refreshToken = new RefreshToken
            {
                UserId = userId,
                Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)),
                ExpiresAt = DateTime.UtcNow.AddDays(refreshTokenExpiryDays)
            };
            db.RefreshTokens.Add(refreshToken);
            await db.SaveChangesAsync();
            return new AuthToken { AccessToken = new JwtSecurityTokenHandler().WriteToken(jwt), RefreshToken = refreshToken.Token };
        }

        public async Task<string?> ValidateAndRemoveRefreshToken(AuthToken token)
        {
            var row = await db.RefreshTokens.FirstOrDefaultAsync(x => x.Token == token.RefreshToken);
            if (row is null) return null;
            db.RefreshTokens.Remove(row);
            await db.SaveChangesAsync();
            if (row.ExpiresAt < DateTime.UtcNow) throw new SecurityTokenExpiredException("Refresh token expired");
            return row.UserId;
        }
    }

    public class TokenValidationService
    {
        private readonly ConcurrentDictionary<string, bool> blocklist = new();

        public void BlocklistToken(string token) => blocklist[token] = true;

        public bool IsTokenBlocklisted(string token) => blocklist.ContainsKey(token);
    }

    public class EmailService(IOptions<AppSettingsDto> options) : IEmailService
    {
        private readonly AppSettingsDto.SmtpSettings smtp = options.Value.Smtp;

        public async Task SendEmailWithTemplate(EmailTemplateDataDto data)
        {
            var body = await File.ReadAllTextAsync(Path.Combine(data.Path, data.TemplateName));
            foreach (var (key, value) in data.Parameters ?? new())
                body = body.Replace("{{" + key + "}}", value);
            await Send(data.ToEmail, data.Subject, body);
        }

        public async Task SendCampaignEmail(CampaignEmailDto data)
        {
            foreach (var email in data.ReceiverEmails)
                await Send(email, data.Subject ?? "", data.PlanHtml ?? "");
        }

        private async Task Send(string to, string subject, string html)
        {
            using var client = new SmtpClient(smtp.Host, smtp.Port) { EnableSsl = smtp.EnableSsl };
            if (!string.IsNullOrEmpty(smtp.UserName))
                client.Credentials = new System.Net.NetworkCredential(smtp.UserName, smtp.Password);
            using var message = new MailMessage(smtp.From, to, subject, html) { IsBodyHtml = true };
            await client.SendMailAsync(message);
        }
    }
}
