/*
 * One shared serializer setting: camelCase names, indented output and case-insensitive property
 * matching on read.
 */
namespace InterviewPractice.Core.Services;

using System.Text.Json;

public static class JsonDefaults {
    public static readonly JsonSerializerOptions Options = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true
    };
}
