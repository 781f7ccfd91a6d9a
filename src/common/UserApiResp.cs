namespace SuperVpn.common
{
    /// <summary>
    /// Receives the result of a user request. MainWindow implements it.
    /// </summary>
    public interface UserApiResp
    {
        void UserApiSuccess(string result);

        void UserApiFailure(string error);
    }
}
