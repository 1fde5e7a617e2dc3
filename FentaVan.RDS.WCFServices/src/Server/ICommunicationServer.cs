namespace FentaVan.RDS.WCFServices.Server
{
    /// <summary>
    /// Interface for communication server.
    /// </summary>
    public interface ICommunicationServer
    {
        /// <summary>
        /// Initializes the specified publisher options.
        /// </summary>
        /// <param name="publisherOptions">The publisher options.</param>
        /// <param name="subscriberOptions">The subscriber options.</param>
        void Init(EndpointOptions publisherOptions, EndpointOptions subscriberOptions);

        /// <summary>
        /// Initializes the specified publisher options.
        /// </summary>
        /// <param name="publisherOptions">The publisher options.</param>
        /// <param name="subscriberOptions">The subscriber options.</param>
        /// <param name="serverHostName">Override server hostname</param>
        void Init(EndpointOptions publisherOptions, EndpointOptions subscriberOptions, string serverHostName);

        /// <summary>
        /// Starts this instance.
        /// </summary>
        void Start();

        /// <summary>
        /// Closes this instance.
        /// </summary>
        void Close();

    }
}
