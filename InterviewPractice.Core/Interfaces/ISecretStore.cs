/*
 * Stores one secret string, with calls to check it exists, save, read and clear it.
 */
namespace InterviewPractice.Core.Interfaces;

public interface ISecretStore
{
    bool Exists();
    void Save(string secret);
    string Read();
    void Clear();
}
