using System.Windows.Forms;

namespace DirectoryHelper.Wizzard
{
    /// <summary>
    /// One sheet of the wizard. onNext returns false to stay; its offset is how many sheets
    /// forward the next one is. onPrevious's offset is how many of the sheets shown before to go
    /// back.
    /// </summary>
    public interface IWizzardSheet
    {
        void onShow();
        void onHide();
        void onFinish();
        void onPrevious(out int offset);
        bool onNext(out int offset);
        void onCancel();
        Form Form { get; }
    }
}
