/*
 * Enums for a seal's author and its signature check state.
 */
namespace ExamSystem.Contracts;

public enum SealAuthor
{
    Candidate,
    Server
}

public enum SealSignature
{
    None,
    Verified,
    Invalid
}
