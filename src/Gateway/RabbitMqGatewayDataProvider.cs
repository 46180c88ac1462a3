/*
 * Reads history data and sets up subscriptions for a gateway connector by passing the work to a
 * RabbitMqDataReadClient, resolved from a new DI scope on each call. Both paths first check
 * RabbitMqOptions and throw GatewayDataConnectorException when the options are not registered or
 * are disabled. Each call passes the configured RoutingKey, or an empty string, as the target
 * instance key.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using Lordetro.Em2s.Gateway.Client.RabbitMq;
using Lordetro.Em2s.Gateway.DataRead;

namespace Lordetro.Em2s.Application.DataConnectors.Gateway
{
    /// <summary>
    /// This data provider is used to acquire time series samples from data we get from rabbit mq.
    /// </summary>
    [DataContract(Name = "RabbitMqGatewayDataProvider", Namespace = ApplicationNamespaces.ApplicationNamespace)]
    [LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.RabbitMqGatewayDataProvider))]
    [ExcludeFromCodeCoverage(Justification = "Gateway rabbitmq data provider is not testable in unit tests")]
    public class RabbitMqGatewayDataProvider : GatewayDataProviderBase
    {
        /// <summary>
        /// Persisted, required configuration; it is forwarded to the client as the target instance
        /// key for both reads and subscriptions.
        /// </summary>
        [DataMember(Name = "RoutingKey")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(DataConnectoresResources), nameof(DataConnectoresResources.RabbitMqGatewayRoutingKey))]
        [Required]
        public string RoutingKey { get; set; }

        /// <summary>
        ///     Executes the read data asynchronous.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="request">The history read request.</param>
        /// <param name="acquisitionContext">The acquisition context.</param>
        /// <returns>The read response.</returns>
        protected override async Task<DataReadResponseDto> ExecuteReadDataAsync(DataReadQuery query,
            HistoryDataReadRequestDto request, IDataConnectorAcquisitionContext acquisitionContext)
        {
            var serviceProvider = query.GetService<System.IServiceProvider>();
            // The check runs before the scope is created, so a disabled RabbitMQ fails before any
            // client is resolved.
            ThrowRabbitMqIsDisabled(serviceProvider);
            // The using var scope is disposed when the method ends, which is after the awaited
            // read, so the scoped client stays alive for the whole read.
            using var scope = serviceProvider.CreateScope();
            var rabbitMqReadDataClient = scope.ServiceProvider.GetRequiredService<RabbitMqDataReadClient>();
            // The acquisition context's cancellation token is passed through, so cancelling the
            // acquisition can stop the read.
            return await rabbitMqReadDataClient.ReadDataAsync(request, GetTargetInstanceKey(),
                acquisitionContext.CancellationToken);
        }

        /// <summary>
        ///     Executes the subscription asynchronous.
        /// </summary>
        /// <param name="context">The initialization context.</param>
        /// <param name="subscriptionDetail">The subscription details.</param>
        /// <returns>A task that completes when the subscription is done.</returns>
        protected override async Task ExecuteSubscriptionAsync(GatewayDataProviderInitializationContext context, SubscriberDetailsDto subscriptionDetail)
        {
            ThrowRabbitMqIsDisabled(context);
            using var scope = context.ServiceProvider.CreateScope();
            var rabbitMqReadDataClient = scope.ServiceProvider.GetRequiredService<RabbitMqDataReadClient>();
            // Unlike the read path, no cancellation token is passed to the subscription.
            await rabbitMqReadDataClient.SubscribeAsync(subscriptionDetail, GetTargetInstanceKey());
        }

        private static void ThrowRabbitMqIsDisabled(System.IServiceProvider serviceProvider)
        {
            var rabbitMqOptions = serviceProvider.GetService<RabbitMqOptions>();
            // A missing registration (null) is treated the same as Enabled being false.
            if (rabbitMqOptions is null || rabbitMqOptions.Enabled is false)
            {
                throw new GatewayDataConnectorException(
                    $"The gateway connector requires RabbitMQ to be enabled to be used");
            }
        }

        private string GetTargetInstanceKey()
        {
            // Null and empty both give string.Empty; for example, a RoutingKey of null is sent as
            // "".
            return string.IsNullOrEmpty(RoutingKey) is false ? RoutingKey : string.Empty;
        }
    }
}
