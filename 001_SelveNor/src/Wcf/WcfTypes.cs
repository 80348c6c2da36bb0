/*
 * Declares two enums and a delegate that returns an IUploaderService.
 */
namespace SelveNor.Wcf
{
    public enum DialogAfterUpload
    {
        No,
        Yes
    }

    public enum UploadingState
    {
        None
    }

    public delegate IUploaderService GetUploaderServiceHandler();
}
