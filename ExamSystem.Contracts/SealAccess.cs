using System.Security.Cryptography;
using System.Text.Json;

namespace ExamSystem.Contracts;

/// <summary>A seal whose signature does not hold.</summary>
public sealed class SealBrokenException(string message) : Exception(message);

/// <summary>
/// A seal that opened, with the text that was signed, its author, its time and its signature.
/// </summary>
/// <param name="Json">the sealed text as received</param>
/// <param name="By">who sealed it</param>
/// <param name="At">when it was sealed</param>
/// <param name="Signature">the seal's signature</param>
public sealed record OpenedSeal(string Json, SealAuthor By, DateTimeOffset At, SealSignature Signature);
