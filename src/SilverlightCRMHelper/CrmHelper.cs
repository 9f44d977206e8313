/*
 * Turns the organization service client's event-based asynchronous calls into callbacks: one for
 * querying records, one for creating a product editor settings record, one for publishing, and one
 * for retrieving entity metadata. Publishing and metadata retrieval share Execute. Every wrapper
 * subscribes a one-shot handler, starts the call with its own request object as the user state,
 * and unsubscribes when its completion arrives. ShowError is the single error path. On failure,
 * RetrieveMultiple and GetEntity never call back, so a caller that chains further work stops
 * there.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using SilverlightCRMHelper.MetaData;
using SilverlightCRMHelper.Model;

namespace SilverlightCRMHelper
{
    /// <summary>
    /// Each call starts the client's asynchronous call and calls back once that call completes. The
    /// request object is the call's user state, so a completion reaches only the call that started
    /// it. A failed call shows its error, and a bool callback then gets false.
    /// </summary>
    public static class CrmHelper
    {
        public static void RetrieveMultiple(OrganizationServiceClient service, QueryExpression query, Action<ObservableCollection<Entity>> callback)
        {
            // The handler is declared as null first so that the lambda can refer to itself and
            // unsubscribe.
            EventHandler<ServiceCompletedEventArgs<ObservableCollection<Entity>>> completed = null;
            completed = (sender, e) =>
            {
                // The client is shared and raises this event to every subscriber. The comparison
                // is by reference, because both sides are typed object, so a handler passes over
                // completions that belong to other queries still in flight.
                if (e.UserState != query)
                    return;
                // The handler unsubscribes before calling back, so it runs at most once and
                // handlers do not pile up on a client that is reused.
                service.RetrieveMultipleCompleted -= completed;
                if (!ShowError(e.Error))
                    callback(e.Result);
            };
            service.RetrieveMultipleCompleted += completed;
            service.RetrieveMultipleAsync(query, query);
        }

        public static void CreateSettingsRecord(OrganizationServiceClient service, string name, string settingsXml, Action<bool> callback)
        {
            // The new entity is both the payload and the user state, which lets the handler
            // recognise its own completion.
            Entity settings = new Entity
            {
                LogicalName = "lantebex_producteditorsettings",
                Attributes = new AttributeCollection
                {
                    new KeyValuePair<string, object>("lantebex_name", name),
                    new KeyValuePair<string, object>("lantebex_settingsxml", settingsXml)
                }
            };

            EventHandler<ServiceCompletedEventArgs<Guid>> completed = null;
            completed = (sender, e) =>
            {
                if (e.UserState != settings)
                    return;
                service.CreateCompleted -= completed;
                // The new record's id is dropped; the caller learns only whether the create
                // succeeded.
                callback(!ShowError(e.Error));
            };
            service.CreateCompleted += completed;
            service.CreateAsync(settings, settings);
        }

        public static void PublishRequest(OrganizationServiceClient service, string publishXml, Action<bool> callback)
        {
            // The PublishXml result is not read. Only whether an error came back reaches the
            // callback.
            Execute(service, new PublishXmlRequest { ParameterXml = publishXml }, (e) => callback(!ShowError(e.Error)));
        }

        internal static void Execute(OrganizationServiceClient service, OrganizationRequest request, Action<ServiceCompletedEventArgs<OrganizationResponse>> callback)
        {
            EventHandler<ServiceCompletedEventArgs<OrganizationResponse>> completed = null;
            completed = (sender, e) =>
            {
                if (e.UserState != request)
                    return;
                service.ExecuteCompleted -= completed;
                callback(e);
            };
            service.ExecuteCompleted += completed;
            service.ExecuteAsync(request, request);
        }

        /// <summary>
        /// Returns true when there was an error, which is the reverse of success, so every caller
        /// negates it or branches on it.
        /// </summary>
        internal static bool ShowError(Exception error)
        {
            if (error != null)
                MessageBox.Show(error.Message);
            return error != null;
        }
    }

    public static class MetadataHelper
    {
        public static void GetEntity(OrganizationServiceClient service, string logicalName, EntityFilters filters, Guid metadataId, bool retrieveAsIfPublished, Action<EntityMetadata> callback)
        {
            RetrieveEntityRequest request = new RetrieveEntityRequest
            {
                LogicalName = logicalName,
                EntityFilters = filters,
                MetadataId = metadataId,
                RetrieveAsIfPublished = retrieveAsIfPublished
            };
            // On success, Result is cast to RetrieveEntityResponse. The request was a
            // RetrieveEntityRequest, so the response is expected to be of that type.
            CrmHelper.Execute(service, request, (e) =>
            {
                if (!CrmHelper.ShowError(e.Error))
                    callback(((RetrieveEntityResponse)e.Result).EntityMetadata);
            });
        }
    }
}
