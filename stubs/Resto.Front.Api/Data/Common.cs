// Stands in for the front's plugin SDK (written from the plugin's calls): what a change notification carries.
namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }

        public EntityEventType EventType { get; }
    }

    public enum EntityEventType
    {
        New,
        Changed,
        Removed
    }
}
