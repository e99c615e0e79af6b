using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Db.Contacts;
using Models.VM;
using Shared.Helper;

namespace Infrastructure.Services.Implementation
{
    public class ConfigurationService(AppDbContext db) : IConfigurationService
    {
        private IQueryable<Configuration> Configs(Guid tenantId, int type) => db.Configurations.Where(x => x.TenantId == tenantId && x.Type == type);

        public Task<PagedResult<object>> GetAll(Guid tenantId, int type, SearchPage page, string timezone, string dateTimeFormat)
        {
            var query = Configs(tenantId, type);
            if (!string.IsNullOrWhiteSpace(page.SearchTerm)) query = query.Where(x => x.Config.ToLower().Contains(page.SearchTerm.ToLower()));
            return query.ToPagedAsync(page, x => (object)new { x.Id, x.Type, x.Config, x.IsActive, CreatedAt = DateFormatter.Format(x.CreatedAt, timezone, dateTimeFormat) });
        }

        public void CheckDuplicate(Guid tenantId, string config, int type, long id = 0)
        {
            if (Configs(tenantId, type).Any(x => x.Id != id && x.Config.ToLower() == config.Trim().ToLower()))
                throw new Exception($"{(Enums.ConfigurationType)type} {config} already exists");
        }

        public async Task<long> Add(Guid tenantId, ConfigurationVM vm)
        {
            var config = new Configuration { TenantId = tenantId, Type = vm.Type, Config = vm.Config.Trim() };
            db.Configurations.Add(config);
            await db.SaveChangesAsync();
            return config.Id;
        }

        public async Task<bool> Update(Guid tenantId, long id, ConfigurationVM vm) =>
            await Configs(tenantId, vm.Type).Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Config, vm.Config.Trim())) > 0;

        public Task<bool> Delete(Guid tenantId, long id, int type) => DeleteBulk(tenantId, new[] { id }, type);

        public async Task<bool> DeleteBulk(Guid tenantId, long[] ids, int type) =>
            await Configs(tenantId, type).Where(x => ids.Contains(x.Id)).ExecuteDeleteAsync() > 0;

        public async Task<bool> MarkActive(Guid tenantId, long id, int type, bool isActive) =>
            await Configs(tenantId, type).Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, isActive)) > 0;

        public List<object> GetAllDDL(Guid tenantId, int type) =>
            Configs(tenantId, type).Where(x => x.IsActive).OrderBy(x => x.Config).Select(x => (object)new { x.Id, x.Config }).ToList();
    }
}
