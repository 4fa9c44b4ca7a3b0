namespace SBUpdater
{
    /// <summary>
    /// UpdaterService의 로그/상태/진행률을 UI(콘솔/WinForms)로 전달.
    /// </summary>
    public interface IUpdaterCallback
    {
        void Log(string message);
        void Status(string status);
        void Progress(int percent);
    }
}
