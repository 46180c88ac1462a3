// Stand-in for the maker's configurator services (Lordetro.Em2s.Configuration.*): the interfaces the
// module's builders implement and call, with services that record what the builders declare (forms,
// mass-edit columns and filters, tree nodes) so a host, here the example, can show it.
using System.Linq.Expressions;
using FendaVia.Em2s;
using Lordetro.Em2s.Configuration.ComponentModel;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;

namespace Lordetro.Em2s.Configuration.Services
{
    public interface IFormMetadataBuilder
    {
        void Configure(IFormMetadataService service);
    }

    public enum AllFieldsBehavior
    {
        EnableAll,
        DisableAll,
    }

    public interface IFormMetadataService
    {
        IFormTypeMetadataBuilder<T> ForType<T>(AllFieldsBehavior behavior = AllFieldsBehavior.EnableAll);
    }

    public interface IFormTypeMetadataBuilder<T>
    {
        IFormTypeMetadataBuilder<T> Show<TP>(Expression<Func<T, TP>> member);
        IFormTypeMetadataBuilder<T> ShowRequired<TP>(Expression<Func<T, TP>> member);
        IFormTypeMetadataBuilder<T> ShowReadOnly<TP>(Expression<Func<T, TP>> member);
        IFormTypeMetadataBuilder<T> Hide<TP>(Expression<Func<T, TP>> member);
        IFormTypeMetadataBuilder<T> AsDropDownList();
        IFormTypeMetadataBuilder<T> UseTableModeInArray();
        IFormTypeMetadataBuilder<T> BeginSection(string title);
        IFormTypeMetadataBuilder<T> EndSection();
        IFormTypeMetadataBuilder<T> EndGroup();
        IFormTypeMetadataBuilder<T> BeginAdvancedSection();
        IFormTypeMetadataBuilder<T> EndAdvancedSection();
    }

    public static class FormMetadataResources
    {
        public static string ConnectionInformations => "Connection informations";
        public static string AcquisitionManagement => "Acquisition management";
        public static string FileInformations => "File informations";
        public static string TimeManagement => "Time management";
        public static string MnemonicInformations => "Mnemonic informations";
    }

    public enum FieldDisplay
    {
        Show,
        Required,
        ReadOnly,
        Hidden,
    }

    public record FormField(string Member, FieldDisplay Display, string? Section);

    /// <summary>What the builders declared for one type; repeated ForType calls add to it.</summary>
    public class FormMetadata(Type type, AllFieldsBehavior behavior)
    {
        public Type Type => type;
        public AllFieldsBehavior Behavior { get; set; } = behavior;
        public bool AsDropDownList { get; set; }
        public bool TableModeInArray { get; set; }
        public List<FormField> Fields { get; } = [];
    }

    public class FormMetadataService : IFormMetadataService
    {
        public Dictionary<Type, FormMetadata> Forms { get; } = [];

        public IFormTypeMetadataBuilder<T> ForType<T>(AllFieldsBehavior behavior = AllFieldsBehavior.EnableAll)
        {
            if (Forms.TryGetValue(typeof(T), out var form))
            {
                form.Behavior = behavior;
            }
            else
            {
                Forms[typeof(T)] = form = new FormMetadata(typeof(T), behavior);
            }

            return new FormTypeMetadataBuilder<T>(form);
        }

        private class FormTypeMetadataBuilder<T>(FormMetadata form) : IFormTypeMetadataBuilder<T>
        {
            private readonly Stack<string> sections = new();

            public IFormTypeMetadataBuilder<T> Show<TP>(Expression<Func<T, TP>> member) => Add(member, FieldDisplay.Show);
            public IFormTypeMetadataBuilder<T> ShowRequired<TP>(Expression<Func<T, TP>> member) => Add(member, FieldDisplay.Required);
            public IFormTypeMetadataBuilder<T> ShowReadOnly<TP>(Expression<Func<T, TP>> member) => Add(member, FieldDisplay.ReadOnly);
            public IFormTypeMetadataBuilder<T> Hide<TP>(Expression<Func<T, TP>> member) => Add(member, FieldDisplay.Hidden);

            public IFormTypeMetadataBuilder<T> AsDropDownList()
            {
                form.AsDropDownList = true;
                return this;
            }

            public IFormTypeMetadataBuilder<T> UseTableModeInArray()
            {
                form.TableModeInArray = true;
                return this;
            }

            public IFormTypeMetadataBuilder<T> BeginSection(string title)
            {
                sections.Push(title);
                return this;
            }

            public IFormTypeMetadataBuilder<T> BeginAdvancedSection() => BeginSection("Advanced");

            public IFormTypeMetadataBuilder<T> EndSection()
            {
                sections.Pop();
                return this;
            }

            public IFormTypeMetadataBuilder<T> EndGroup() => EndSection();
            public IFormTypeMetadataBuilder<T> EndAdvancedSection() => EndSection();

            private IFormTypeMetadataBuilder<T> Add<TP>(Expression<Func<T, TP>> member, FieldDisplay display)
            {
                form.Fields.Add(new FormField(MemberNames.Of(member), display, sections.Count > 0 ? sections.Peek() : null));
                return this;
            }
        }
    }

    internal static class MemberNames
    {
        /// <summary>The name of the member a `p => p.X` lambda reads, through a boxing conversion too.</summary>
        public static string Of(LambdaExpression member)
            => ((MemberExpression)(member.Body is UnaryExpression unary ? unary.Operand : member.Body)).Member.Name;
    }

    public interface IMassEditTableMetadataBuilder
    {
        void Configure(IMassEditionBuilderContext service);
    }
}

namespace Lordetro.Em2s.Configuration.ComponentModel
{
    public interface IMassEditionBuilderContext
    {
        IObjectColumnConverterBuilder<T> AddObjectColumnConverter<T>();
        void AddSourceFilter<T>();
    }

    public interface IObjectColumnConverterBuilder<T>
    {
        IObjectColumnConverterBuilder<T> Add<TP>(Expression<Func<T, TP>> member, bool isDisplayed = false, bool isEditable = true);
    }

    public record MassEditColumn(string Member, bool IsDisplayed, bool IsEditable);

    public class MassEditionBuilderContext : IMassEditionBuilderContext
    {
        public Dictionary<Type, List<MassEditColumn>> Columns { get; } = [];
        public List<Type> SourceFilters { get; } = [];

        public IObjectColumnConverterBuilder<T> AddObjectColumnConverter<T>()
        {
            if (!Columns.TryGetValue(typeof(T), out var columns))
            {
                Columns[typeof(T)] = columns = [];
            }

            return new ColumnConverterBuilder<T>(columns);
        }

        public void AddSourceFilter<T>() => SourceFilters.Add(typeof(T));

        private class ColumnConverterBuilder<T>(List<MassEditColumn> columns) : IObjectColumnConverterBuilder<T>
        {
            public IObjectColumnConverterBuilder<T> Add<TP>(Expression<Func<T, TP>> member, bool isDisplayed = false, bool isEditable = true)
            {
                columns.Add(new MassEditColumn(MemberNames.Of(member), isDisplayed, isEditable));
                return this;
            }
        }
    }
}

namespace Lordetro.Em2s.Configuration.Services.ConfigurationTree
{
    public interface IConfigurationTreeServiceBuilder
    {
        void Configure(IConfigurationTreeService service);
    }

    public interface IConfigurationTreeService
    {
        void AddNode(ConfigurationTreeNode node, string parentId);
    }

    public abstract class ConfigurationTreeNode
    {
        public string Name { get; init; }
        public LocalizableString DisplayName { get; init; }
        public IReadOnlyList<ConfigurationTreeNode> Children { get; init; } = [];
    }

    public class NodeContainerNode : ConfigurationTreeNode
    {
        public static NodeContainerNodeBuilder Create() => new();
    }

    public class NodeContainerNodeBuilder
    {
        private string name;
        private LocalizableString displayName;
        private IEnumerable<ConfigurationTreeNode> children = [];

        public NodeContainerNodeBuilder WithDisplayName(LocalizableString value)
        {
            displayName = value;
            return this;
        }

        public NodeContainerNodeBuilder WithName(string value)
        {
            name = value;
            return this;
        }

        public NodeContainerNodeBuilder WithChildren(IEnumerable<ConfigurationTreeNode> value)
        {
            children = value;
            return this;
        }

        public NodeContainerNode Build() => new() { Name = name, DisplayName = displayName, Children = children.ToList() };
    }

    public class EntityContainerNode : ConfigurationTreeNode
    {
        public string Id { get; init; }
        public Type EntityType { get; init; }
    }

    public class EntityContainerNodeBuilder(string id)
    {
        private Type entityType;
        private string name;
        private LocalizableString displayName;

        public EntityContainerNodeBuilder WithEntityType(Type value)
        {
            entityType = value;
            return this;
        }

        public EntityContainerNodeBuilder WithName(string value)
        {
            name = value;
            return this;
        }

        public EntityContainerNodeBuilder WithDisplayName(LocalizableString value)
        {
            displayName = value;
            return this;
        }

        public EntityContainerNode Build() => new() { Id = id, EntityType = entityType, Name = name, DisplayName = displayName };
    }

    /// <summary>Keeps the nodes added under each parent id, in order.</summary>
    public class ConfigurationTreeService : IConfigurationTreeService
    {
        public Dictionary<string, List<ConfigurationTreeNode>> Nodes { get; } = [];

        public void AddNode(ConfigurationTreeNode node, string parentId)
        {
            if (!Nodes.TryGetValue(parentId, out var nodes))
            {
                Nodes[parentId] = nodes = [];
            }

            nodes.Add(node);
        }
    }
}
