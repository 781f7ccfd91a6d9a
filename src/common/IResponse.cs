namespace SuperVpn.common
{
    /// <summary>
    /// Receives the result of a THGHttp request. Both methods may be called from a worker thread.
    /// </summary>
    public interface IResponse
    {
        /// <summary>
        /// The server answered code 0. result is the reply's data as JSON text.
        /// </summary>
        void Success(string key, string result);

        /// <summary>
        /// The server answered another code (error is its msg), or gave no usable answer.
        /// </summary>
        void Failure(string key, string error);
    }
}
