namespace SuperVpn.common
{
    public static class EnvironmentVariableHelper
    {
        /// <summary>
        /// Sets the variable for this process only, so that a process started next inherits it.
        /// </summary>
        public static void SetProcessEnvironmentVariable(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Process);
        }
    }
}
