namespace Dravodor.AutoUpdater.Interface
{
    /// <summary>
    /// Shared host state: global properties are visible to every module, context properties only to
    /// modules given the same propertyContext.
    /// </summary>
    public interface IAutoUpdaterHost
    {
        /// <summary>
        /// Set a property value shared for all modules
        /// </summary>
        void SetProperty(string name, object value);
        /// <summary>
        /// Set a property value shared for all modules and has specified secure protection
        /// </summary>
        void SetPropertyProtected(string name, object value);
        /// <summary>
        /// Get a property value
        /// </summary>
        object GetProperty(string name);
        /// <summary>
        /// Get a property value with optional type conversion, in case of incorrect conversion returns default value for specified type
        /// </summary>
        T GetProperty<T>(string name);



        /// <summary>
        /// Set property value visible only in module context  
        /// </summary>
        void SetContextProperty(string propertyContext, string name, object value);
        /// <summary>
        /// Get property value defined in defined context
        /// </summary>
        object GetContextProperty(string propertyContext, string name);
        /// <summary>
        /// Get property value with optional type conversion defined in defined context  
        /// </summary>
        T GetContextProperty<T>(string propertyContext, string name);
        /// <summary>
        /// Remove property value defined in defined context
        /// </summary>
        void RemoveContextProperty(string propertyContext, string name);



    }
}
