// Stand-in for Deepgram's streaming socket (/v1/listen): checks the key, reads 16 kHz PCM16 and
// answers with speech events and transcripts built from the audio it received.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace InterviewPractice.StandIn;

public static class SpeechStandIn
{
    private const int BytesPerSecond = 16_000 * 2;
    private const double LoudRms = 0.02;

    public static void Map(WebApplication app, IConfigurationSection settings)
    {
        app.Map("/v1/listen", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            // Query parameters such as encoding, sample_rate and vad_events are ignored here: the
            // audio is always read as 16 kHz PCM16, and SpeechStarted and UtteranceEnd are always
            // sent. Deepgram sends those two events only when vad_events and utterance_end_ms are
            // requested.
            if (context.Request.Headers.Authorization.ToString() != "Token " + settings["Keys:deepgram"]) return Results.Unauthorized();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await ListenAsync(socket, context.RequestAborted);
            return Results.Empty;
        });
    }

    private static async Task ListenAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        var speechBytes = 0;
        var quietBytes = 0;
        var sinceInterim = 0;
        var inSpeech = false;
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) break;
            if (result.MessageType == WebSocketMessageType.Text)
            {
                // Text messages other than CloseStream, such as KeepAlive or Finalize, are skipped
                // here, while Deepgram answers Finalize by flushing buffered audio as a final
                // result.
                if (!Encoding.UTF8.GetString(buffer, 0, result.Count).Contains("CloseStream")) continue;
                if (inSpeech) await FinalAsync(socket, speechBytes, cancellationToken);
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", cancellationToken);
                break;
            }

            if (Rms(buffer, result.Count) >= LoudRms)
            {
                if (!inSpeech) await SendAsync(socket, new { type = "SpeechStarted", channel = new[] { 0, 1 }, timestamp = 0.0 }, cancellationToken);
                inSpeech = true;
                quietBytes = 0;
                speechBytes += result.Count;
                sinceInterim += result.Count;
                if (sinceInterim >= BytesPerSecond / 2)
                {
                    sinceInterim = 0;
                    await SendAsync(socket, TranscriptResults(speechBytes, isFinal: false), cancellationToken);
                }
            }
            else if (inSpeech && (quietBytes += result.Count) >= BytesPerSecond * 3 / 10)
            {
                await FinalAsync(socket, speechBytes, cancellationToken);
                inSpeech = false;
                speechBytes = quietBytes = sinceInterim = 0;
            }
        }
    }

    private static async Task FinalAsync(WebSocket socket, int speechBytes, CancellationToken cancellationToken)
    {
        await SendAsync(socket, TranscriptResults(speechBytes, isFinal: true), cancellationToken);
        await SendAsync(socket, new { type = "UtteranceEnd", channel = new[] { 0, 1 }, last_word_end = speechBytes / (double)BytesPerSecond }, cancellationToken);
    }

    private static object TranscriptResults(int speechBytes, bool isFinal) => new
    {
        type = "Results",
        is_final = isFinal,
        speech_final = isFinal,
        channel = new { alternatives = new[] { new { transcript = $"heard {speechBytes / (double)BytesPerSecond:0.0} seconds of speech", confidence = 0.9 } } }
    };

    private static double Rms(byte[] buffer, int count)
    {
        double sum = 0;
        var samples = count / 2;
        for (var index = 0; index < samples; index++)
        {
            var sample = BitConverter.ToInt16(buffer, index * 2) / 32768.0;
            sum += sample * sample;
        }

        return samples == 0 ? 0 : Math.Sqrt(sum / samples);
    }

    private static Task SendAsync(WebSocket socket, object message, CancellationToken cancellationToken)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, cancellationToken);
}
