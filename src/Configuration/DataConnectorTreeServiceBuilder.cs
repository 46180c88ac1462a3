/*
 * Adds a "Data Connectors" container node to the configuration tree, under the connectors node,
 * using model metadata supplied at construction. Configure looks up the metadata entry for the
 * DataConnector CLR type and creates one entity-container child per derived type, sorted by
 * display name.
 */
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;
using Lordetro.Em2s.Application.BuildingBlocks.Core;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using FendaVia.Em2s.Metadata;

namespace Lordetro.Em2s.Application.DataConnectors.Configuration
{
    [ExcludeFromCodeCoverage]
    class DataConnectorTreeServiceBuilder : IConfigurationTreeServiceBuilder
    {
        private const string DataConnectorsNodeName = "Data Connectors";

        private readonly IModelMetadata metadata;

        public DataConnectorTreeServiceBuilder(IModelMetadata metadata)
        {
            this.metadata = metadata;
        }

        public void Configure(IConfigurationTreeService service)
        {
            service.IsNotNull(nameof(service));

            var type = metadata.Types.FirstOrDefault(t => t.ClrType == typeof(FendaVia.Em2s.DataConnector));
            // If the model metadata has no entry for DataConnector, Configure returns without
            // adding a node and without raising an error.
            if (type == null)
            {
                return;
            }

            // OfType drops any derived entries that are not TypeMetadata. Each remaining type
            // becomes a leaf built from its CLR type, name and display name. Children are ordered
            // by the text of their localized display name.
            var node = NodeContainerNode.Create()
                .WithDisplayName(LocalizableString.FromResource(() => DataConnectoresResources.LabelDataConnectors))
                .WithName(DataConnectorsNodeName)
                .WithChildren(type.DerivedTypes.OfType<TypeMetadata>().Select(t => new EntityContainerNodeBuilder(null).WithEntityType(t.ClrType).WithName(t.Name).WithDisplayName(t.DisplayName).Build()).OrderBy(n => n.DisplayName.Value))
                .Build();
            // The container is attached beneath the connectors node, so that node must already
            // exist in the tree.
            service.AddNode(node, CoreEntitiesConfigurationTreeNodes.ConnectorsId);
        }    }
}
