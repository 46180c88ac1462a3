/*
 * Bundles the service provider and the deferred JSON body passed to a time-series decoder.
 */
using System;

namespace Lordetro.Em2s.Application.DataConnectors.Json.JsonDataDecoders.TimeSeriesDecoders;

public record JsonTimeSeriesDataContext(FendaVia.Em2s.IServiceProvider Service, DeferredStreamContent JsonResult);
