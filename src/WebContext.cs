using System.ServiceModel.DomainServices.Client.ApplicationServices;
using System.Windows;
using System.Windows.Browser;

namespace ProductEditorSettings
{
    /// <summary>
    /// Extends <see cref="WebContextBase"/> to include application-specific behavior.
    /// </summary>
    public sealed class WebContext : WebContextBase
    {
        #region Constructors
        
        /// <summary>
        /// Initializes a new instance of the WebContext class.
        /// </summary>
        public WebContext()
        {
        }
        #endregion // Constructors
        
        /// <summary>
        /// Gets the Current <see cref="WebContext"/> for the application.
        /// </summary>
        public new static WebContext Current
        {
            // Hides the base property so callers get the typed context without casting it
            // themselves.
            get
            {
                // Throws InvalidCastException if the registered context is another type; a null
                // context passes through as null.
                return (WebContext)WebContextBase.Current;
            }
        }
    }
}
