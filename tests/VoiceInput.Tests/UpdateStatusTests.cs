using VoiceInput.Windows;
using Xunit;

namespace VoiceInput.Tests;

public sealed class UpdateStatusTests
{
}
