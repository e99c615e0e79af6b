using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Db.Templates;
using Models.VM;
using Shared.Helper;

namespace Infrastructure.Services.Implementation
{
    public class WorkFlowService(AppDbContext db) : IWorkFlowService
    {
        private IQueryable<Workflow> Workflows(Guid tenantId, long workspaceId) => db.Workflows.Where(x => x.TenantId == tenantId && x.WorkspaceId == workspaceId);

        public async Task<List<object>> GetDDL(Guid tenantId, long workspaceId) =>
            await Workflows(tenantId, workspaceId).Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => (object)new { x.Id, x.Name }).ToListAsync();

        public Task<PagedResult<object>> GetAllWorkFlow(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat)
        {
            var query = Workflows(tenantId, workspaceId);
            if (!string.IsNullOrWhiteSpace(page.SearchTerm)) query = query.Where(x => x.Name.ToLower().Contains(page.SearchTerm.ToLower()));
            return query.ToPagedAsync(page, x => (object)new { x.Id, x.Name, x.IsActive, CreatedAt = DateFormatter.Format(x.CreatedAt, timezone, dateTimeFormat) });
        }

        public async Task<WorkflowVM?> GetWorkflowById(Guid tenantId, long id)
        {
            // Nodes are stored flat. The tree is rebuilt by following ParentNodeId from the first
            // node without a parent. Root is null when the workflow has no nodes.
            var workflow = await db.Workflows.Include(x => x.Nodes).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id);
            if (workflow is null) return null;
            WorkflowNodeVM ToVM(WorkflowNode node) => new()
            {
                TemplateId = node.TemplateId,
                ReplyTypeId = node.ReplyTypeId,
                Children = workflow.Nodes.Where(x => x.ParentNodeId == node.Id).Select(ToVM).ToList()
            };
            var root = workflow.Nodes.FirstOrDefault(x => x.ParentNodeId == null);
            return new WorkflowVM { Id = workflow.Id, WorkspaceId = workflow.WorkspaceId, Name = workflow.Name, IsActive = workflow.IsActive, Root = root is null ? null : ToVM(root) };
        }

        public void CheckDuplicate(Guid tenantId, long workspaceId, string name, long id = 0)
        {
            if (Workflows(tenantId, workspaceId).Any(x => x.Id != id && x.Name.ToLower() == name.Trim().ToLower()))
                throw new Exception("Workflow already exists");
        }

        /// <summary>
        /// Walks the request tree depth-first. The root never keeps a ReplyTypeId, while children
        /// keep theirs. Linking through ParentNode lets the parent ids be filled in on save.
        /// </summary>
        private static void AddNodes(Workflow workflow, WorkflowNodeVM? vm, WorkflowNode? parent)
        {
            if (vm is null) return;
            var node = new WorkflowNode { TemplateId = vm.TemplateId, ReplyTypeId = parent is null ? null : vm.ReplyTypeId, ParentNode = parent };
            workflow.Nodes.Add(node);
            vm.Children.ForEach(child => AddNodes(workflow, child, node));
        }

        public async Task<long> AddWorkflow(Guid tenantId, string userId, WorkflowVM vm)
        {
            var workflow = new Workflow { TenantId = tenantId, WorkspaceId = vm.WorkspaceId, Name = vm.Name.Trim(), IsActive = vm.IsActive, CreatedBy = userId };
            AddNodes(workflow, vm.Root, null);
            db.Workflows.Add(workflow);
            await db.SaveChangesAsync();
            return workflow.Id;
        }

        public async Task<bool> UpdateWorkFlow(Guid tenantId, string userId, long id, WorkflowVM vm)
        {
            // Nodes are not loaded, so the change tracker holds no stale node entities once they
            // are deleted below.
            var workflow = await db.Workflows.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id);
            if (workflow is null) return false;
            // The node delete runs immediately in the database. The transaction ties it to the
            // insert of the new tree, so if saving throws before commit, the old nodes are
            // restored.
            await using var transaction = await db.Database.BeginTransactionAsync();
            // Nodes are replaced wholesale rather than diffed.
            await db.WorkflowNodes.Where(x => x.WorkflowId == id).ExecuteDeleteAsync();
            workflow.Name = vm.Name.Trim();
            workflow.IsActive = vm.IsActive;
            AddNodes(workflow, vm.Root, null);
            var saved = await db.SaveChangesAsync() >= 0;
            await transaction.CommitAsync();
            return saved;
        }

        public async Task<bool> DeleteWorkFlow(Guid tenantId, long workspaceId, long[] ids) =>
            await Workflows(tenantId, workspaceId).Where(x => ids.Contains(x.Id)).ExecuteDeleteAsync() > 0;

        public async Task<bool> MarkActive(Guid tenantId, long id, bool isActive) =>
            await db.Workflows.Where(x => x.TenantId == tenantId && x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, isActive)) > 0;
    }
}
