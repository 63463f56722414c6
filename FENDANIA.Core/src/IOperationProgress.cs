namespace FENDANIA
{
    /// <summary>
    /// Shows the progress of a long operation to the user.
    /// </summary>
    public interface IOperationProgress
    {
        void Begin();

        void SetMessage(string message);

        void End();

        /// <summary>True when the user cancelled the operation.</summary>
        bool IsCancelled { get; }
    }
}
