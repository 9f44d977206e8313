// Stand-in for the CRM 2011 organization service and the service reference generated for it: the
// contract types that the app names, and a client that does the work on an in-memory organization
// loaded from organization.xml. It is not a CRM server: there is no security, no plug-in and no
// real publishing, and each client holds an organization of its own.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;
using SilverlightCRMHelper.MetaData;

namespace SilverlightCRMHelper.Model
{
    public class KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; set; }
        public TValue Value { get; set; }
    }

    public class AttributeCollection : ObservableCollection<KeyValuePair<string, object>>
    {
    }

    public class Entity
    {
        public Guid Id { get; set; }
        public string LogicalName { get; set; }
        public AttributeCollection Attributes { get; set; }

        public object this[string attributeName]
        {
            get { return Attributes.First(a => a.Key == attributeName).Value; }
        }
    }

    public class OptionSetValue
    {
        public int Value { get; set; }
    }

    public class ManagedPropertyboolean
    {
        public bool Value { get; set; }
    }

    public class ColumnSet
    {
        public bool AllColumns { get; set; }
    }

    public enum ConditionOperator
    {
        Equal
    }

    public class ConditionExpression
    {
        public string AttributeName { get; set; }
        public ConditionOperator Operator { get; set; }
        public ObservableCollection<object> Values { get; set; }
    }

    public class FilterExpression
    {
        public ObservableCollection<ConditionExpression> Conditions { get; set; }
    }

    public class QueryExpression
    {
        public string EntityName { get; set; }
        public ColumnSet ColumnSet { get; set; }
        public FilterExpression Criteria { get; set; }
    }

    [Flags]
    public enum EntityFilters
    {
        /// <summary>
        /// Only Attributes is defined in this stub. The SDK enum also has Entity, Privileges,
        /// Relationships and All.
        /// </summary>
        Attributes = 2
    }

    public class OrganizationRequest
    {
    }

    public class OrganizationResponse
    {
    }

    public class RetrieveEntityRequest : OrganizationRequest
    {
        public string LogicalName { get; set; }
        public EntityFilters EntityFilters { get; set; }
        public Guid MetadataId { get; set; }
        public bool RetrieveAsIfPublished { get; set; }
    }

    public class RetrieveEntityResponse : OrganizationResponse
    {
        public EntityMetadata EntityMetadata { get; set; }
    }

    public class PublishXmlRequest : OrganizationRequest
    {
        public string ParameterXml { get; set; }
    }

    public class ServiceCompletedEventArgs<T> : AsyncCompletedEventArgs
    {
        readonly T _result;

        public ServiceCompletedEventArgs(T result, Exception error, object userState)
            : base(error, false, userState)
        {
            _result = result;
        }

        /// <summary>Throws the call's error, as a generated client's Result does.</summary>
        public T Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return _result;
            }
        }
    }

    /// <summary>
    /// Each call does its work at once and posts its completion through the SynchronizationContext
    /// current at the call, as generated clients do, so it is never raised inside the call.
    /// </summary>
    public class OrganizationServiceClient
    {
        readonly XElement _organization;
        readonly List<Entity> _records = new List<Entity>();

        /// <summary>
        /// This stub ignores the binding and the address and loads its data from organization.xml
        /// beside the program. A generated client sends every call to that endpoint instead.
        /// </summary>
        public OrganizationServiceClient(Binding binding, EndpointAddress remoteAddress)
        {
            XElement organization = XElement.Load(Path.Combine(AppContext.BaseDirectory, "organization.xml"));
            _organization = organization;
            foreach (XElement record in organization.Elements("record"))
            {
                AttributeCollection attributes = new AttributeCollection();
                foreach (XElement value in record.Elements())
                    attributes.Add(new KeyValuePair<string, object>(value.Name.LocalName, ToValue(value)));
                _records.Add(new Entity { Id = Guid.NewGuid(), LogicalName = (string)record.Attribute("entity"), Attributes = attributes });
            }
            Published = new List<string>();
        }

        /// <summary>The ParameterXml of every PublishXml request, in the order they came.</summary>
        public List<string> Published { get; private set; }

        public event EventHandler<ServiceCompletedEventArgs<Guid>> CreateCompleted;
        public event EventHandler<AsyncCompletedEventArgs> UpdateCompleted;
        public event EventHandler<ServiceCompletedEventArgs<ObservableCollection<Entity>>> RetrieveMultipleCompleted;
        public event EventHandler<ServiceCompletedEventArgs<OrganizationResponse>> ExecuteCompleted;

        public void CreateAsync(Entity entity, object userState)
        {
            Post(userState, () =>
            {
                Entity stored = Copy(entity);
                stored.Id = Guid.NewGuid();
                _records.Add(stored);
                return stored.Id;
            }, (id, error) => CreateCompleted?.Invoke(this, new ServiceCompletedEventArgs<Guid>(id, error, userState)));
        }

        public void UpdateAsync(Entity entity)
        {
            Post<object>(null, () =>
            {
                Entity stored = _records.Single(r => r.Id == entity.Id && r.LogicalName == entity.LogicalName);
                foreach (KeyValuePair<string, object> attribute in entity.Attributes)
                {
                    stored.Attributes.Remove(stored.Attributes.FirstOrDefault(a => a.Key == attribute.Key));
                    stored.Attributes.Add(new KeyValuePair<string, object>(attribute.Key, attribute.Value));
                }
                return null;
            }, (result, error) => UpdateCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, false, null)));
        }

        /// <summary>The records of the query's entity whose attributes equal each condition's value.</summary>
        public void RetrieveMultipleAsync(QueryExpression query, object userState)
        {
            // This stub ignores the ColumnSet and returns every attribute. It also treats each
            // condition as equality with its first value, whatever its operator. A CRM server
            // returns only the requested columns and applies each condition's operator.
            Post(userState, () => new ObservableCollection<Entity>(_records
                .Where(r => r.LogicalName == query.EntityName && query.Criteria.Conditions.All(
                    c => r.Attributes.Any(a => a.Key == c.AttributeName && Equals(a.Value, c.Values[0]))))
                .Select(Copy)),
                (entities, error) => RetrieveMultipleCompleted?.Invoke(this, new ServiceCompletedEventArgs<ObservableCollection<Entity>>(entities, error, userState)));
        }

        public void ExecuteAsync(OrganizationRequest request, object userState)
        {
            Post(userState, () => Execute(request),
                (response, error) => ExecuteCompleted?.Invoke(this, new ServiceCompletedEventArgs<OrganizationResponse>(response, error, userState)));
        }

        /// <summary>
        /// This stub handles only PublishXml and RetrieveEntity, and any other request fails on the
        /// cast below. Publishing is only recorded in Published, whereas a server publishes the
        /// customizations named in the XML.
        /// </summary>
        OrganizationResponse Execute(OrganizationRequest request)
        {
            PublishXmlRequest publish = request as PublishXmlRequest;
            if (publish != null)
            {
                Published.Add(publish.ParameterXml);
                return new OrganizationResponse();
            }

            RetrieveEntityRequest retrieve = (RetrieveEntityRequest)request;
            // This stub ignores EntityFilters, MetadataId and RetrieveAsIfPublished and looks the
            // entity up by logical name alone. A server uses those fields to choose and shape the
            // metadata it returns.
            XElement entity = _organization.Elements("entity").FirstOrDefault(e => (string)e.Attribute("name") == retrieve.LogicalName);
            if (entity == null)
                throw new FaultException("Could not find entity " + retrieve.LogicalName);

            return new RetrieveEntityResponse
            {
                EntityMetadata = new EntityMetadata
                {
                    LogicalName = retrieve.LogicalName,
                    ObjectTypeCode = (int)entity.Attribute("objecttypecode"),
                    PrimaryIdAttribute = (string)entity.Attribute("primaryid"),
                    Attributes = entity.Elements("attribute").Select(a => new AttributeMetadata
                    {
                        LogicalName = (string)a.Attribute("name"),
                        DisplayName = new Label { UserLocalizedLabel = new LocalizedLabel { Label = (string)a.Attribute("label") } },
                        IsValidForRead = (bool?)a.Attribute("read") ?? true
                    }).ToArray()
                }
            };
        }

        static void Post<T>(object userState, Func<T> work, Action<T, Exception> completed)
        {
            AsyncOperation operation = AsyncOperationManager.CreateOperation(userState);
            T result = default(T);
            Exception error = null;
            try
            {
                result = work();
            }
            catch (Exception e)
            {
                error = e;
            }
            operation.PostOperationCompleted(state => completed(result, error), null);
        }

        static Entity Copy(Entity entity)
        {
            AttributeCollection attributes = new AttributeCollection();
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
                attributes.Add(new KeyValuePair<string, object>(attribute.Key, attribute.Value));
            return new Entity { Id = entity.Id, LogicalName = entity.LogicalName, Attributes = attributes };
        }

        /// <summary>kind="option" and kind="managed" mark typed values; an element inside is XML text.</summary>
        static object ToValue(XElement value)
        {
            switch ((string)value.Attribute("kind"))
            {
                case "option":
                    return new OptionSetValue { Value = (int)value };
                case "managed":
                    return new ManagedPropertyboolean { Value = (bool)value };
                default:
                    return value.HasElements ? value.Elements().Single().ToString() : value.Value;
            }
        }
    }
}

namespace SilverlightCRMHelper.MetaData
{
    public class EntityMetadata
    {
        public string LogicalName { get; set; }
        public int? ObjectTypeCode { get; set; }
        public string PrimaryIdAttribute { get; set; }
        public AttributeMetadata[] Attributes { get; set; }
    }

    public class AttributeMetadata
    {
        public string LogicalName { get; set; }
        public Label DisplayName { get; set; }
        public bool? IsValidForRead { get; set; }
    }

    public class Label
    {
        public LocalizedLabel UserLocalizedLabel { get; set; }
    }

    public class LocalizedLabel
    {
        public string Label { get; set; }
    }
}
