using System;
using System.ComponentModel;

namespace Dravodor.AutoUpdater.Model
{
    /// <summary>
    /// Marks types that DomainModule registers by convention.
    /// </summary>
    public interface IAutoServiceRegister
    {
    }

    /// <summary>
    /// Marks repositories that PersistenceModule registers by convention.
    /// </summary>
    public interface IRepository
    {
    }

    public class BusinessException : Exception
    {
        public BusinessException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Base of every event sent over the message bus.
    /// </summary>
    public abstract class DomainEvent
    {
    }

    /// <summary>
    /// Result of an event's steps, published after the event ran in the given property context.
    /// </summary>
    public class UpdateDatabaseResultEvent : DomainEvent
    {
        public UpdateDatabaseResultEvent(bool success, Guid contextId, string eventName)
        {
            Success = success;
            ContextId = contextId;
            EventName = eventName;
        }

        public bool Success { get; set; }
        public Guid ContextId { get; set; }
        public string EventName { get; set; }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The member's Description text, or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? name;
        }
    }
}
