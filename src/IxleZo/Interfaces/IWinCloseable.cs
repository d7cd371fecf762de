namespace IxleZo.Interfaces
{
    /// <summary>
    /// A window the exit command closes.
    /// </summary>
    public interface IWinCloseable
    {
        void Close();
    }
}
