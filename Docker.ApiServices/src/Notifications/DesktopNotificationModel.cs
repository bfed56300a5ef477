namespace Docker.ApiServices.Notifications
{
    /// <summary>
    ///     This is a model used to carry desktop notification
    /// </summary>
    public class DesktopNotificationModel
    {
        /// <summary>
        /// Address and Payload are public fields with no defaults, so either may be null.
        /// </summary>
        public string Address;
        public object Payload;
    }
}
