// Stands in for the BriviBex CMS: its Entity Framework Core database (SQLite here).
using BriviBex.EntityFrameworkCore.Entities.Content;
using BriviBex.EntityFrameworkCore.Entities.Media;
using BriviBex.EntityFrameworkCore.Entities.Schema;
using BriviBex.EntityFrameworkCore.Entities.Settings;
using BriviBex.EntityFrameworkCore.Entities.Slots;
using Microsoft.EntityFrameworkCore;

namespace BriviBex.EntityFrameworkCore;

/// <summary>
/// The CMS database.
/// </summary>
public sealed class BriviBexDbContext(DbContextOptions<BriviBexDbContext> options) : DbContext(options)
{
    public DbSet<CmsView> Views => Set<CmsView>();
    public DbSet<CmsBlock> Blocks => Set<CmsBlock>();
    public DbSet<CmsTemplate> Templates => Set<CmsTemplate>();
    public DbSet<CmsTemplateSection> TemplateSections => Set<CmsTemplateSection>();
    public DbSet<CmsTemplateField> TemplateFields => Set<CmsTemplateField>();
    public DbSet<CmsContent> Contents => Set<CmsContent>();
    public DbSet<CmsContentAttribute> ContentAttributes => Set<CmsContentAttribute>();
    public DbSet<CmsContentTemplateRule> ContentTemplateRules => Set<CmsContentTemplateRule>();
    public DbSet<CmsSettingGroup> SettingGroups => Set<CmsSettingGroup>();
    public DbSet<CmsSetting> Settings => Set<CmsSetting>();
    public DbSet<CmsMediaAsset> MediaAssets => Set<CmsMediaAsset>();

    /// <inheritdoc />
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CmsTemplate>().HasMany(template => template.Sections).WithOne().HasForeignKey(section => section.TemplateId);
        modelBuilder.Entity<CmsTemplate>().HasMany(template => template.Fields).WithOne().HasForeignKey(field => field.TemplateId);
        modelBuilder.Entity<CmsSettingGroup>().HasMany(group => group.Settings).WithOne().HasForeignKey(setting => setting.GroupId);
        modelBuilder.Entity<CmsContent>().HasMany(content => content.Attributes).WithOne(attribute => attribute.Content).HasForeignKey(attribute => attribute.ContentId);
        modelBuilder.Entity<CmsContentAttribute>().HasMany(attribute => attribute.MediaAssets).WithOne().HasForeignKey(asset => asset.ContentAttributeId);
    }
}
