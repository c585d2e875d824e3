namespace bzprcHost
{
    public static class bzprcCommon
    {
        static System.Resources.ResourceManager m_RsrcManager;

        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (m_RsrcManager == null)
                    m_RsrcManager = new System.Resources.ResourceManager("bzprcHost.bzprcResources", System.Reflection.Assembly.GetExecutingAssembly());

                return m_RsrcManager;
            }
        }
    }
}
