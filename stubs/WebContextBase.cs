// Stand-in for the RIA Services client's WebContextBase (not served on NuGet): only the
// registration of the application's current context.
namespace System.ServiceModel.DomainServices.Client.ApplicationServices
{
    public abstract class WebContextBase
    {
        protected WebContextBase()
        {
            Current = this;
        }

        /// <summary>The context that was created last, as the application registers it at start.</summary>
        public static WebContextBase Current { get; private set; }
    }
}
