/*
 * Positional records that carry per-part boolean flags, grouped under an exam code and a room
 * code.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ExamSystem.Contracts;

public record ExamPartDto(string ExamType, bool Allowed, bool Done, bool Current);
public record MyPartsDto(string ExamCode, string RoomCode, IReadOnlyList<ExamPartDto> Parts);
