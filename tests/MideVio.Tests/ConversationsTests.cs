/*
 * Exercises ConversationsService against demo data: refreshing and counting waiting conversations,
 * opening one to clear its unread count, sending and polling a message, the rules for transfer and
 * take, closing, and start, stop and visibility. ConversationsService.Shared is one instance for
 * all these tests, so the tests that read the list call Refresh first instead of relying on what
 * an earlier test left. The last two tests don't use the service and check the WhatsApp attachment
 * rules and the Ogg Opus to WAV decoder.
 */
using System.IO;
using System.Linq;
using System.Text;
using MideVio.Core.Conversations;
using MideVio.Core.Media;
using MideVio.Core.Network;
using MideVio.Models;
using Xunit;

namespace MideVio.Tests;

[Collection("demo")]
public class ConversationsTests
{
    private readonly ConversationsService _service = ConversationsService.Shared;

    public ConversationsTests() => DemoMode.Shared.Activate();

    [Fact]
    public async Task ListFillsAndCountsWhoIsWaiting()
    {
        await _service.Refresh();
        Assert.Contains(_service.Conversations, c => c.Channel == ConversationChannel.WhatsApp);
        Assert.Contains(_service.Conversations, c => c.Channel == ConversationChannel.WebChat);
        // This repeats UnreadTotal's rule: non-voice conversations that are Waiting, or
        // PendingHuman with unread messages. A Waiting one counts even with nothing unread.
        var waiting = _service.Conversations.Count(c => c.Channel != ConversationChannel.Voice
            && (c.Status == ConversationStatus.Waiting
                || (c.Status == ConversationStatus.PendingHuman && c.UnreadCount > 0)));
        Assert.True(waiting > 0);
        Assert.Equal(waiting, _service.UnreadTotal);
    }

    [Fact]
    public async Task OpeningReadsSendingShowsAndTakingRespectsTheHolder()
    {
        await _service.Refresh();
        var unread = _service.Conversations.First(c => c.UnreadCount > 0 && c.Status != ConversationStatus.Closed);
        var (conv, messages) = await _service.OpenConversation(unread.Id);
        // Opening marks it read both in the returned copy and in the service's cached list.
        Assert.Equal(0, conv!.UnreadCount);
        Assert.Equal(0, _service.Find(unread.Id)!.UnreadCount);
        Assert.NotEmpty(messages);

        var text = $"Prueba {Guid.NewGuid():N}";
        await _service.SendText(unread.Id, text, false, null);
        Assert.Contains(await _service.PollMessages(unread.Id), m => m.Body == text && m.IsOutbound);

        var free = _service.Conversations.Where(c => c.AssignedOperatorId == null
            && c.Channel != ConversationChannel.Voice && c.Status != ConversationStatus.Closed).Take(2).ToList();
        // Once the conversation is transferred to operator 2, Take on it must throw. The other
        // free one is taken, and the check after Refresh shows the demo operator is 1.
        await _service.Transfer(free[0].Id, 2);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.Take(free[0].Id));
        await _service.Take(free[1].Id);
        await _service.Refresh();
        Assert.Equal(1, _service.Find(free[1].Id)!.AssignedOperatorId);
    }

    [Fact]
    public async Task ClosingMovesToTheClosedList()
    {
        await _service.Refresh();
        var open = _service.Conversations.First(c => c.Channel == ConversationChannel.WebChat && c.Status != ConversationStatus.Closed);
        await _service.Close(open.Id);
        // The view is made visible and WebChat is watched including closed ones before the
        // refresh, so the closed conversation is in the list. SetVisible(false) at the end returns
        // the shared service to hidden.
        _service.SetVisible(true);
        _service.Watch(ConversationChannel.WebChat, includeClosed: true);
        await _service.Refresh();
        Assert.Equal(ConversationStatus.Closed, _service.Find(open.Id)!.Status);
        _service.SetVisible(false);
    }

    [Fact]
    public async Task StoppedWhileAsleepTheViewCanStillComeBack()
    {
        // Nothing is asserted: the test passes if showing and hiding the view after Start and
        // Stop, with pauses between, doesn't throw.
        _service.Start();
        await Task.Delay(200);
        _service.Stop();
        await Task.Delay(200);
        _service.SetVisible(true);
        _service.SetVisible(false);
    }

    [Fact]
    public void WhatsAppRefusesWhatItCannotTake()
    {
        // 6 << 20 is 6 MiB, and the first two bytes mark it as JPEG, so it is refused as too big.
        // The same bytes named .pdf pass.
        var jpeg = new byte[6 << 20];
        jpeg[0] = 0xFF; jpeg[1] = 0xD8;
        Assert.Contains("demasiado grande", AttachmentsService.WhatsAppProblem("foto.jpg", jpeg));
        Assert.Null(AttachmentsService.WhatsAppProblem("informe.pdf", jpeg));
        Assert.Contains("no admite este tipo", AttachmentsService.WhatsAppProblem("setup.exe", [1, 2, 3]));
        // With no extension, the file is judged by its leading bytes alone, and these pass.
        Assert.Null(AttachmentsService.WhatsAppProblem("captura", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0]));
        // An Ogg file whose content isn't Opus is refused with a message naming opus, while the
        // real tone.opus passes.
        Assert.Contains("opus", AttachmentsService.WhatsAppProblem("nota.ogg", Encoding.ASCII.GetBytes("OggS vorbis, not opus")));
        Assert.Null(AttachmentsService.WhatsAppProblem("nota.ogg", File.ReadAllBytes(Path.Combine("Data", "tone.opus"))));
    }

    [Fact]
    public void OggOpusDecodesToAWavOfTheRightLength()
    {
        // A unique temp name avoids clashes between runs, and finally deletes the file even when
        // an assertion fails.
        var wav = Path.Combine(Path.GetTempPath(), $"tone-{Guid.NewGuid():N}.wav");
        try
        {
            var duration = OggOpus.ToWav(File.ReadAllBytes(Path.Combine("Data", "tone.opus")), wav);
            // The decoded length must be one second within 10 ms. For the file, one second of data
            // is 48000 samples times 2 bytes, which is 96000 bytes, allowed 1% either way.
            Assert.InRange(duration.TotalMilliseconds, 990, 1010);
            // 48 kHz mono 16-bit after the 44-byte header.
            Assert.InRange(new FileInfo(wav).Length - 44, 48000 * 2 * 0.99, 48000 * 2 * 1.01);
        }
        finally { File.Delete(wav); }
    }
}
