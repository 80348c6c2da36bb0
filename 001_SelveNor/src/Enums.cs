namespace SelveNor
{
    /// <summary>
    /// Who may open a sent file; the value is sent as a number in the message's authorization.
    /// </summary>
    public enum SecureOption
    {
        SelectedOnly,
        SelectedAndLocal,
        AnyAuthenticated,
        Anyone,
        Open
    }

    public enum NotifyRecipientMode
    {
        DoNotSend,
        SendSecureMessage,
        SendPlainMessage
    }

    public enum SelveNorerverFeature
    {
        ValidateRecipients,
        AutoEncodeHtml,
        SecureMessage,
        PrivateMessage
    }

    public enum CheckCredentialsLevel
    {
        Uri,
        UriAndKey
    }

    public enum ShowConfigResult
    {
        ConfigNotChanged
    }

    public enum InjectTextPosition
    {
        Default
    }

    public enum UploadMessageBodyMode
    {
        Default
    }

    public enum PanelDockPosition
    {
        Default
    }

    public enum PanelMode
    {
        Default
    }
}
