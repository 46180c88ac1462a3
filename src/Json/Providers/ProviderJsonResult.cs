using Lordetro.Em2s.Application.DataConnectors.Json.Providers;

using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;


namespace Lordetro.Em2s.Application.DataConnectors.Json.Providers
{
    /// <summary>
    /// Represent the data acquisition result from a provider to be send to the decoder.
    /// </summary>
    public class ProviderJsonResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderJsonResult" /> class.
        /// </summary>
        /// <param name="dataConnectorTimeSeriesSource">A source with its connection and request parameters.</param>
        /// <param name="jsonStream">the json stream itself.</param>
        public ProviderJsonResult(IDataConnectorTimeSeriesSource dataConnectorTimeSeriesSource, DeferredStreamContent jsonStream)
        {
            // Both arguments are checked before either is assigned, so a result with a null source
            // or stream is never created.
            ValidationHelper.IsNotNull(jsonStream, nameof(jsonStream));
            ValidationHelper.IsNotNull(dataConnectorTimeSeriesSource, nameof(dataConnectorTimeSeriesSource));

            // The stream is kept unread; it is read only when the decoder calls Value.
            Data = jsonStream;
            // The connector matches results to sources by this reference with ==, so providers
            // must pass the same source instance they were given.
            Source = dataConnectorTimeSeriesSource;
        }

        /// <summary>
        /// Gets the source.
        /// </summary>
        /// <value>
        /// The data connector time series source.
        /// </value>
        public IDataConnectorTimeSeriesSource Source { get; }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value>
        /// The data response. Most of time this will be a Json stream.
        /// </value>
        public DeferredStreamContent Data { get; }
    }
}
