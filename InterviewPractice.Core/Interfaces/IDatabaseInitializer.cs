/*
 * Defines one cancellable asynchronous database setup step; passing a cancellation token is
 * optional.
 */
namespace InterviewPractice.Core.Interfaces;

public interface IDatabaseInitializer
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
}
