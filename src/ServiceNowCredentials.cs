namespace ServiceNowConnector
{
    /// <summary>
    /// The instance and the user that every Table API request is sent with.
    /// </summary>
    class ServiceNowCredentials
    {
        public string InstanceName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
