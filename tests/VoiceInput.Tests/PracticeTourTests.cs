using VoiceInput.Windows;
using Xunit;

namespace VoiceInput.Tests;

public sealed class PracticeTourTests
{
    [Fact]
    public void TranscriptsWalkTheStepsAndEachStepLetsOnlyItsActionRecord()
    {
        var tour = new PracticeTour();
        Assert.True(tour.Accepts(VoiceAction.Transcribe));
        Assert.False(tour.Accepts(VoiceAction.Translate));
        Assert.False(tour.Accepts(VoiceAction.Agent));

        // A blank transcript is swallowed (nothing to type) but the user stays on the step.
        Assert.True(tour.TryAcceptTranscript("  "));
        Assert.Equal(PracticeTourStep.Transcribe, tour.Step);

        Assert.True(tour.TryAcceptTranscript("hello world"));
        Assert.Equal(PracticeTourStep.Translate, tour.Step);
        Assert.False(tour.Accepts(VoiceAction.Transcribe));
        Assert.True(tour.Accepts(VoiceAction.Translate));
        Assert.False(tour.IsCelebrating);

        Assert.True(tour.TryAcceptTranscript("good morning"));
        Assert.Equal(PracticeTourStep.Celebrate, tour.Step);
        Assert.True(tour.IsCelebrating);

        // Celebrating, the tour waits for nothing: any recording may start and its text is the
        // caller's to insert.
        Assert.True(tour.Accepts(VoiceAction.Agent));
        Assert.False(tour.TryAcceptTranscript("typed as usual"));
        Assert.Equal(PracticeTourStep.Celebrate, tour.Step);
    }
}
