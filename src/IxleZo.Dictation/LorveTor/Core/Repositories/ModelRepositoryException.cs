namespace LorveTor.Core.Repositories;

public sealed class ModelRepositoryException : Exception
{
    public ModelRepositoryException(string message)
        : base(message)
    {
    }

    public ModelRepositoryException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
