/*
 * Drives a floating WPF card that follows one Agent Mode turn. Handle takes AgentEvent values from
 * any thread, moves them onto the UI thread, and turns them into step rows, streamed reply text,
 * an error, or queued asks. Permission asks, question sets and forms each wait in their own queue,
 * and only one of them occupies the card at a time. When one is answered or dismissed, its
 * ShowNext method takes the next of the same kind or hands over to another kind. Answers leave
 * through the public events with the ids the asks came with; BeginTurn resets all of this state,
 * and Finish or MarkStopped settle it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using VoiceInput.Core.Agent;

namespace VoiceInput.Windows;

/// <summary>
/// The assistant card: a compact, always-on-top, non-focus-stealing panel showing the
/// tool steps of an Agent Mode turn as they run, the final reply, and — when the
/// agent wants to act — an approve/deny prompt. It also asks the user the agent's
/// questions and forms.
/// </summary>
public partial class AgentWindow : Window
{
    /// <summary>Raised when the user clicks Stop on a running turn.</summary>
    public event Action? StopRequested;

    /// <summary>Clears the conversation thread the next turn would build on.</summary>
    public event Action? NewConversationRequested;

    /// <summary>Answers a pending permission ask. (permissionId, decision)</summary>
    public event Action<string, AgentPermissionDecision>? PermissionAnswered;

    /// <summary>Answers model questions. (requestId, answers, dismiss)</summary>
    public event Action<string, IReadOnlyList<IReadOnlyList<string>>, bool>? QuestionAnswered;

    /// <summary>Answers model-issued forms. (formId, values, dismiss)</summary>
    public event Action<string, IReadOnlyDictionary<string, object>?, bool>? FormAnswered;

    // The numeric style-bit values used to keep the card from being focused or listed:
    // no-activate (so the global hotkey can refire) and tool-window (so it stays out of
    // the taskbar and alt-tab). Kept local — no other caller needs them.
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    /// <summary>
    /// Cap on visible step rows: with six rows shown, a step with a new id pushes the first row
    /// out.
    /// </summary>
    private const int MaxSteps = 6;

    /// <summary>
    /// Bound to StepsList in the constructor. Rows are replaced by index rather than changed, so
    /// the bound list sees each change as a collection update.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<StepRow> _steps = new();
    /// <summary>
    /// Permission asks that arrived while another ask, question set or form held the card;
    /// ShowNextPermission drains them in arrival order.
    /// </summary>
    private readonly Queue<AgentPermissionRequest> _permissions = new();
    /// <summary>
    /// Holds the scope started by ApproveAll. Handle and ApproveAll ask it whether it covers an ask
    /// so they can answer without prompting, and EndApproveAll stops it.
    /// </summary>
    private readonly ApproveAllScope _approveAll = new();

    // Pending questions from the agent
    private readonly Queue<AgentQuestions> _questions = new();
    /// <summary>
    /// The question set on screen. While it is non-null, permissions and forms cannot take the
    /// shared card.
    /// </summary>
    private AgentQuestions? _activeQuestions;
    /// <summary>
    /// Zero-based position within _activeQuestions.Questions; once it reaches the count, the whole
    /// set has been answered.
    /// </summary>
    private int _currentQuestionIndex;
    /// <summary>
    /// One answer list per question already passed, in question order; this list is what
    /// QuestionAnswered sends.
    /// </summary>
    private readonly List<List<string>> _questionAnswers = new();
    /// <summary>
    /// Option names toggled on for the current multi-choice question; cleared each time the index
    /// moves.
    /// </summary>
    private readonly HashSet<string> _currentMultiselect = new();

    // Pending forms from the agent
    private readonly Queue<AgentForm> _forms = new();
    /// <summary>
    /// The form on screen; it shares QuestionBox, QuestionOptions, QuestionTextInput and the submit
    /// button with the questions flow.
    /// </summary>
    private AgentForm? _activeForm;
    /// <summary>
    /// Converted values keyed by field Key; a field skipped or left without a value has no entry at
    /// all.
    /// </summary>
    private readonly Dictionary<string, object> _formAnswers = new();
    private int _currentFormFieldIndex;
    /// <summary>
    /// Option names toggled on for a multiselect form field; stored as an array when that field is
    /// submitted.
    /// </summary>
    private readonly HashSet<string> _currentFormMultiselect = new();

    // The ask currently on screen, so the answer buttons know which id to answer.
    private AgentPermissionRequest? _activePermission;

    // Whether the turn has finished, so an incoming ask does not reshow a busy title.
    private bool _finished;

    // Whether the card has been placed by the user; once it has, turns keep its place.
    private bool _placed;

    /// <summary>
    /// Wires every button and input to the private handlers and sets the window style once the
    /// native handle exists; no event is raised until the user acts.
    /// </summary>
    public AgentWindow()
    {
        InitializeComponent();

        StepsList.ItemsSource = _steps;

        // Until the user places the card, keep its bottom edge in the corner as it grows.
        SizeChanged += (_, _) =>
        {
            // Only the height is corrected here, while the horizontal place comes from ShowCard.
            // Growing by 40 pixels moves Top up by 40, so the bottom stays 16 pixels above the
            // work area.
            if (!_placed && IsVisible)
                Top = SystemParameters.WorkArea.Bottom - ActualHeight - 16;
        };

        StopButton.Click += (_, _) => StopRequested?.Invoke();
        NewConversationButton.Click += (_, _) => NewConversationRequested?.Invoke();
        // Close only hides the card: state and queued asks stay, and the next ShowCard brings it
        // back.
        CloseButton.Click += (_, _) => Hide();
        // The three decision buttons share Answer, which acts on _activePermission and does
        // nothing when no ask is shown.
        AllowOnceButton.Click += (_, _) => Answer(AgentPermissionDecision.AllowOnce);
        AllowAlwaysButton.Click += (_, _) => Answer(AgentPermissionDecision.AllowAlways);
        RejectButton.Click += (_, _) => Answer(AgentPermissionDecision.Reject);
        ApproveAllButton.Click += (_, _) => ApproveAll();
        // Ask again ends the approve-all scope so later asks prompt again.
        AskAgainButton.Click += (_, _) => EndApproveAll();
        QuestionSubmitButton.Click += (_, _) => SubmitQuestion();
        QuestionCancelButton.Click += (_, _) => CancelQuestion();
        QuestionTextInput.KeyDown += (_, e) =>
        {
            // Ctrl+Enter submits the question or form field; Enter without Control is left to the
            // text box.
            if (e.Key == System.Windows.Input.Key.Enter &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
            {
                SubmitQuestion();
                e.Handled = true;
            }
        };

        // The whole header is the drag handle; once dragged, the card keeps its place.
        DragHandle.MouseLeftButtonDown += (_, e) =>
        {
            // _placed is set only when DragMove returns without throwing; from then on ShowCard
            // and the SizeChanged handler leave Left and Top alone.
            try { DragMove(); _placed = true; }
            catch { /* the press ended without a drag */ }
            e.Handled = true;
        };

        // Never take focus on show, so the global hotkey being pressed again to stop — or
        // a click on Stop — keeps landing on the app underneath. Also keep this window out
        // of the taskbar and alt-tab.
        SourceInitialized += (_, _) =>
        {
            // The native handle exists only from SourceInitialized onward, which is why the style
            // is set here and not earlier in the constructor.
            var handle = new WindowInteropHelper(this).Handle;
            var style = GetWindowLong(handle, GwlExStyle);
            // ORing into the current extended style keeps the bits WPF already set and adds the
            // two local ones.
            SetWindowLong(handle, GwlExStyle, style | WsExNoActivate | WsExToolWindow);
        };
    }

    // ---------------------------------------------------------------- Turn feed

    /// <summary>Resets the card for a new turn, echoing what the user said.</summary>
    public void BeginTurn(string said)
    {
        // Every queue, active ask and partial answer from the last turn is dropped here, so a late
        // click cannot answer an earlier request id.
        _finished = false;
        _steps.Clear();
        _permissions.Clear();
        _activePermission = null;
        _questions.Clear();
        _activeQuestions = null;
        _questionAnswers.Clear();
        _currentQuestionIndex = 0;
        _currentMultiselect.Clear();
        _forms.Clear();
        _activeForm = null;
        _formAnswers.Clear();
        _currentFormFieldIndex = 0;
        _currentFormMultiselect.Clear();
        // Ends any approve-all scope, so approval from the last turn does not carry into this one.
        EndApproveAll();
        PermissionBox.Visibility = Visibility.Collapsed;
        QuestionBox.Visibility = Visibility.Collapsed;
        ErrorBox.Visibility = Visibility.Collapsed;
        ReplyText.Text = "";
        ReplyBox.Visibility = Visibility.Collapsed;
        // The spoken text is trimmed and wrapped in curly quotes, e.g. "  open mail " shows as
        // “open mail”.
        SaidText.Text = "“" + said.Trim() + "”";
        SetStatus("Working", "#45D483");
        StopButton.IsEnabled = true;
        ShowCard();
    }

    /// <summary>A short standing message shown when there is nothing else to show.</summary>
    public void ShowNotice(string message)
    {
        // Setting _finished keeps later answer paths from putting the status back to Working; the
        // step list is emptied and the message replaces the reply text.
        _finished = true;
        _steps.Clear();
        SaidText.Text = "";
        ReplyText.Text = message;
        ReplyBox.Visibility = Visibility.Visible;
        ErrorBox.Visibility = Visibility.Collapsed;
        PermissionBox.Visibility = Visibility.Collapsed;
        SetStatus("Ready", "#8FA7BF");
        StopButton.IsEnabled = false;
        ShowCard();
    }

    /// <summary>Applies one event from the shared feed. Callers may be on any thread.</summary>
    public void Handle(AgentEvent e)
    {
        // Events can arrive from worker threads. BeginInvoke posts a call that re-enters Handle on
        // the UI thread, where the controls can be touched, and returns at once, so the caller
        // never waits on the UI.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => Handle(e)));
            return;
        }

        switch (e)
        {
            // Deltas are appended, so the reply builds up as the model streams; scrolling to the
            // end keeps the newest text in view.
            case AgentTextDelta t:
                ReplyText.Text += t.Text;
                ReplyBox.Visibility = Visibility.Visible;
                ReplyScroll.ScrollToEnd();
                break;
            case AgentToolStep step:
                UpsertStep(step);
                break;
            case AgentPermissionRequest perm:
                // An ask covered by the approve-all scope is answered AllowOnce at once and is
                // never queued or shown.
                if (_approveAll.Covers(perm))
                {
                    PermissionAnswered?.Invoke(perm.PermissionId, AgentPermissionDecision.AllowOnce);
                    break;
                }
                _permissions.Enqueue(perm);
                // Every ask is queued first and shown only if nothing else holds the card;
                // otherwise it waits until a ShowNext method reaches it.
                if (_activePermission == null && _activeQuestions == null && _activeForm == null)
                    ShowNextPermission();
                ShowCard();
                break;
            case AgentQuestions questions:
                // Question sets follow the same rule: queued, and shown at once only when no
                // permission, set or form is active.
                _questions.Enqueue(questions);
                if (_activeQuestions == null && _activePermission == null && _activeForm == null)
                    ShowNextQuestions();
                ShowCard();
                break;
            case AgentForm form:
                // Forms are queued the same way and wait behind any active permission, question
                // set or form.
                _forms.Enqueue(form);
                if (_activeForm == null && _activeQuestions == null && _activePermission == null)
                    ShowNextForm();
                ShowCard();
                break;
            case AgentCompleted done:
                // FinalText is used only when nothing was streamed, so a reply already built from
                // deltas is not shown twice.
                if (ReplyText.Text.Trim().Length == 0 && done.FinalText.Length > 0)
                {
                    ReplyText.Text = done.FinalText;
                    ReplyBox.Visibility = Visibility.Visible;
                }
                Finish("Done", "#8FA7BF");
                break;
            case AgentError err:
                // The error box appears beside any reply text already streamed, and the turn
                // settles with a red Stopped status.
                ErrorText.Text = err.Message;
                ErrorBox.Visibility = Visibility.Visible;
                Finish("Stopped", "#E84848");
                break;
        }
    }

    /// <summary>The user stopped the turn; settle the card to match.</summary>
    public void MarkStopped()
    {
        // Queued and active asks are dropped without raising any answer event, then Finish settles
        // the status and the step rows.
        _permissions.Clear();
        _activePermission = null;
        _questions.Clear();
        _activeQuestions = null;
        _questionAnswers.Clear();
        _forms.Clear();
        _activeForm = null;
        _formAnswers.Clear();
        PermissionBox.Visibility = Visibility.Collapsed;
        QuestionBox.Visibility = Visibility.Collapsed;
        Finish("Stopped", "#F2B84B");
    }

    /// <summary>
    /// Shared end of a turn: it marks the turn finished, ends approve-all, disables Stop and greys
    /// every step left running or pending. Those rows are copied with ToList before Replace runs,
    /// because replacing items in the collection while enumerating it would throw.
    /// </summary>
    private void Finish(string status, string color)
    {
        _finished = true;
        EndApproveAll();
        SetStatus(status, color);
        StopButton.IsEnabled = false;
        // Nothing is running any more, so nothing should still read as running.
        foreach (var row in _steps.Where(r => r.Status is "running" or "pending").ToList())
            Replace(row, row with { Glyph = "•", Brush = Brushes.Gray });
    }

    /// <summary>
    /// Maps the step status to a glyph and colour: done gets a green check, failed a red cross, and
    /// any other status an amber arrow. A row with the same step id is replaced in place; a new id
    /// is appended at the end.
    /// </summary>
    private void UpsertStep(AgentToolStep s)
    {
        var (glyph, brush) = s.Status switch
        {
            "done" => ("✓", (Brush)new SolidColorBrush(Color.FromRgb(0x45, 0xD4, 0x83))),
            "failed" => ("✗", (Brush)new SolidColorBrush(Color.FromRgb(0xE8, 0x48, 0x48))),
            _ => ("›", (Brush)new SolidColorBrush(Color.FromRgb(0xF2, 0xB8, 0x4B))),
        };
        // Only failed steps show their detail; a failed step titled Read file with detail not
        // found reads "Read file (not found)".
        var text = s.Status == "failed" && !string.IsNullOrWhiteSpace(s.Detail)
            ? s.Title + " (" + s.Detail + ")"
            : s.Title;
        // Status is kept on the row so Finish can find rows still running or pending.
        var row = new StepRow(s.StepId, glyph, text, brush, s.Status);
        var existing = _steps.FirstOrDefault(r => r.Id == s.StepId);
        if (existing != null)
        {
            Replace(existing, row);
            return;
        }
        _steps.Add(row);
        // Trimming at index 0 drops the oldest rows; a later update for a dropped id finds no
        // match and is added again as a new row.
        while (_steps.Count > MaxSteps)
            _steps.RemoveAt(0);
    }

    /// <summary>Replaces one row in place, keeping its position.</summary>
    private void Replace(StepRow oldRow, StepRow newRow)
    {
        // Records compare by value, so IndexOf finds the row equal in every field. A result of -1
        // means the row has left the list, and the update is dropped.
        int index = _steps.IndexOf(oldRow);
        if (index is >= 0)
            _steps[index] = newRow;
    }

    // ---------------------------------------------------------------- Permissions

    private void ShowNextPermission()
    {
        // With the queue empty, the card hands over to waiting questions first, then forms;
        // otherwise it shows the next ask under the amber waiting status.
        if (_permissions.Count == 0)
        {
            _activePermission = null;
            PermissionBox.Visibility = Visibility.Collapsed;
            if (_questions.Count > 0) ShowNextQuestions();
            else if (_forms.Count > 0) ShowNextForm();
            return;
        }

        _activePermission = _permissions.Dequeue();
        PermissionTitle.Text = _activePermission.Title;
        // A null or blank detail hides the detail line rather than leaving an empty gap.
        PermissionDetail.Text = _activePermission.Detail ?? "";
        PermissionDetail.Visibility = string.IsNullOrWhiteSpace(_activePermission.Detail)
            ? Visibility.Collapsed : Visibility.Visible;
        PermissionBox.Visibility = Visibility.Visible;
        SetStatus("Waiting for you", "#F2B84B");
    }

    // ---------------------------------------------------------------- Questions

    private void ShowNextQuestions()
    {
        // With no set waiting, all question progress is reset and the box hidden, then permissions
        // take the card before forms. A new set starts at its first question with no answers.
        if (_questions.Count == 0)
        {
            _activeQuestions = null;
            _questionAnswers.Clear();
            _currentQuestionIndex = 0;
            _currentMultiselect.Clear();
            QuestionBox.Visibility = Visibility.Collapsed;
            if (_permissions.Count > 0) ShowNextPermission();
            else if (_forms.Count > 0) ShowNextForm();
            return;
        }

        _activeQuestions = _questions.Dequeue();
        _questionAnswers.Clear();
        _currentQuestionIndex = 0;
        _currentMultiselect.Clear();
        ShowCurrentQuestion();
    }

    private void ShowCurrentQuestion()
    {
        // Returns without changing the box when no set is active or the index has run past the
        // last question.
        if (_activeQuestions == null || _currentQuestionIndex >= _activeQuestions.Questions.Count)
            return;

        var q = _activeQuestions.Questions[_currentQuestionIndex];
        // A set of more than one question shows its place; the second of three reads "Question (2
        // of 3)".
        var title = _activeQuestions.Questions.Count > 1
            ? $"{q.Question} ({_currentQuestionIndex + 1} of {_activeQuestions.Questions.Count})"
            : q.Question;

        QuestionText.Text = title;
        // Multi-choice questions advance with the submit button, because an option click there
        // only toggles a choice.
        QuestionSubmitButton.Content = q.AllowMultiple ? "Next" : "Submit";

        // With options, the text box appears only when custom answers are allowed; with no
        // options, free text is the only way to answer.
        if (q.Options is { Count: > 0 })
        {
            QuestionOptions.ItemsSource = q.Options;
            QuestionOptions.Visibility = Visibility.Visible;
            QuestionTextInput.Visibility = q.AllowCustom ? Visibility.Visible : Visibility.Collapsed;
            QuestionTextInput.Text = "";
            if (q.AllowCustom)
                QuestionTextInput.Focus();
        }
        else
        {
            QuestionOptions.ItemsSource = null;
            QuestionOptions.Visibility = Visibility.Collapsed;
            QuestionTextInput.Visibility = Visibility.Visible;
            QuestionTextInput.Text = "";
            QuestionTextInput.Focus();
        }

        QuestionBox.Visibility = Visibility.Visible;
        SetStatus("Waiting for you", "#7BB8F2");
    }

    // ---------------------------------------------------------------- Forms

    private void ShowNextForm()
    {
        if (_forms.Count == 0)
        {
            _activeForm = null;
            _formAnswers.Clear();
            _currentFormFieldIndex = 0;
            _currentFormMultiselect.Clear();
            QuestionBox.Visibility = Visibility.Collapsed;
            if (_permissions.Count > 0) ShowNextPermission();
            else if (_questions.Count > 0) ShowNextQuestions();
            return;
        }

        _activeForm = _forms.Dequeue();
        _formAnswers.Clear();
        _currentFormFieldIndex = 0;
        _currentFormMultiselect.Clear();
        ShowCurrentFormField();
    }

    private void ShowCurrentFormField()
    {
        // Returns without changing the box when no form is active or the index has passed its last
        // field.
        if (_activeForm == null || _currentFormFieldIndex >= _activeForm.Fields.Count)
            return;

        var field = _activeForm.Fields[_currentFormFieldIndex];
        // A three-field form titled Contact whose second field is titled Email reads "Contact:
        // Email (2 of 3)"; a field without a Title falls back to its Key.
        var title = _activeForm.Fields.Count > 1
            ? $"{_activeForm.Title}: {field.Title ?? field.Key} ({_currentFormFieldIndex + 1} of {_activeForm.Fields.Count})"
            : _activeForm.Title + ": " + (field.Title ?? field.Key);
        // The description goes on its own line, and the required mark is appended after it.
        if (!string.IsNullOrWhiteSpace(field.Description))
            title += "\n" + field.Description;
        if (field.Required == true)
            title += " (required)";

        QuestionText.Text = title;
        // Multiselect fields advance with the button; every other field shows Submit.
        QuestionSubmitButton.Content = field.Type == "multiselect" ? "Next" : "Submit";

        // Boolean fields get two fixed options, true/Yes and false/No, and hide free text.
        if (field.Type == "boolean")
        {
            var yesNo = new List<AgentOption>
            {
                new AgentOption("true", "Yes"),
                new AgentOption("false", "No"),
            };
            QuestionOptions.ItemsSource = yesNo;
            QuestionOptions.Visibility = Visibility.Visible;
            QuestionTextInput.Visibility = Visibility.Collapsed;
        }
        else if (field.Options is { Count: > 0 })
        {
            // Fields with options hide free text, so only a listed choice can be clicked.
            QuestionOptions.ItemsSource = field.Options;
            QuestionOptions.Visibility = Visibility.Visible;
            QuestionTextInput.Visibility = Visibility.Collapsed;
        }
        else
        {
            QuestionOptions.ItemsSource = null;
            QuestionOptions.Visibility = Visibility.Collapsed;
            QuestionTextInput.Visibility = Visibility.Visible;
            // The placeholder is put in as real text, so submitting without editing sends the
            // placeholder as the answer.
            QuestionTextInput.Text = field.Placeholder ?? "";
            QuestionTextInput.Focus();
        }

        QuestionBox.Visibility = Visibility.Visible;
        SetStatus("Waiting for you", "#7BB8F2");
    }

    /// <summary>
    /// Handles a click on any option button; its Tag holds the option name, and a click with no
    /// string Tag is ignored. The question set is checked before the form. For multi-choice items a
    /// click only toggles the name.
    /// </summary>
    private void QuestionOptionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string name)
            return;

        // Questions flow
        if (_activeQuestions != null && _currentQuestionIndex < _activeQuestions.Questions.Count)
        {
            var currentQ = _activeQuestions.Questions[_currentQuestionIndex];
            if (currentQ.AllowMultiple)
            {
                // Toggling shows the choice by border: 3 when chosen, back to 1 when clicked
                // again.
                if (_currentMultiselect.Contains(name))
                {
                    _currentMultiselect.Remove(name);
                    btn.BorderThickness = new Thickness(1);
                }
                else
                {
                    _currentMultiselect.Add(name);
                    btn.BorderThickness = new Thickness(3);
                }
            }
            else
            {
                // A single-choice click is the whole answer, so it is recorded and the card moves
                // on with no submit step.
                _questionAnswers.Add(new List<string> { name });
                _currentQuestionIndex++;
                _currentMultiselect.Clear();

                if (_currentQuestionIndex < _activeQuestions.Questions.Count)
                    ShowCurrentQuestion();
                else
                {
                    // After the last question, the collected lists go out with dismiss false, then
                    // the next set or another kind of ask takes the card.
                    QuestionAnswered?.Invoke(_activeQuestions.RequestId, _questionAnswers, false);
                    // The status goes back to Working only while the turn is still running.
                    if (!_finished)
                        SetStatus("Working", "#45D483");
                    ShowNextQuestions();
                }
            }
            return;
        }

        // Form flow
        if (_activeForm != null && _currentFormFieldIndex < _activeForm.Fields.Count)
        {
            var currentField = _activeForm.Fields[_currentFormFieldIndex];
            if (currentField.Type == "multiselect")
            {
                if (_currentFormMultiselect.Contains(name))
                {
                    _currentFormMultiselect.Remove(name);
                    btn.BorderThickness = new Thickness(1);
                }
                else
                {
                    _currentFormMultiselect.Add(name);
                    btn.BorderThickness = new Thickness(3);
                }
            }
            else
            {
                // The clicked name goes through FormValidator.ConvertValue; a null result leaves
                // the key unset and the field still advances. Checks run later, in SubmitForm.
                var value = FormValidator.ConvertValue(currentField, name);
                if (value != null)
                    _formAnswers[currentField.Key] = value;

                _currentFormFieldIndex++;
                _currentFormMultiselect.Clear();

                if (_currentFormFieldIndex < _activeForm.Fields.Count)
                    ShowCurrentFormField();
                else
                    SubmitForm();
            }
        }
    }

    /// <summary>
    /// Runs for the submit button and for Ctrl+Enter. For a question it gathers toggled choices and
    /// any typed custom text into one list; for a form field it stores, converts or refuses the
    /// value.
    /// </summary>
    private void SubmitQuestion()
    {
        // Questions flow
        if (_activeQuestions != null && _currentQuestionIndex < _activeQuestions.Questions.Count)
        {
            var currentQ = _activeQuestions.Questions[_currentQuestionIndex];
            var selected = new List<string>();

            // Toggled choices come before typed text in the list; with nothing picked or typed,
            // the question is answered with an empty list.
            if (currentQ.AllowMultiple && _currentMultiselect.Count > 0)
                selected.AddRange(_currentMultiselect);

            if (currentQ.AllowCustom)
            {
                var typed = QuestionTextInput.Text.Trim();
                if (typed.Length > 0)
                    selected.Add(typed);
            }

            _questionAnswers.Add(selected);
            _currentQuestionIndex++;
            _currentMultiselect.Clear();

            if (_currentQuestionIndex < _activeQuestions.Questions.Count)
                ShowCurrentQuestion();
            else
            {
                QuestionAnswered?.Invoke(_activeQuestions.RequestId, _questionAnswers, false);
                if (!_finished)
                    SetStatus("Working", "#45D483");
                ShowNextQuestions();
            }
            return;
        }

        // Form flow
        if (_activeForm != null && _currentFormFieldIndex < _activeForm.Fields.Count)
        {
            var field = _activeForm.Fields[_currentFormFieldIndex];
            // Typed text is read for every field type, including fields whose text box is hidden.
            var typed = QuestionTextInput.Text.Trim();

            // A multiselect field with choices toggled stores them as a string array and ignores
            // the text box.
            if (field.Type == "multiselect" && _currentFormMultiselect.Count > 0)
            {
                _formAnswers[field.Key] = _currentFormMultiselect.ToArray();
            }
            else if (typed.Length > 0)
            {
                var value = FormValidator.ConvertValue(field, typed);
                if (value != null)
                {
                    // Each converted value is checked at once; a failure shows a warning and keeps
                    // the field on screen with nothing stored.
                    var error = FormValidator.ValidateField(field, value);
                    if (error != null)
                    {
                        MessageBox.Show(error, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    _formAnswers[field.Key] = value;
                }
                else
                {
                    // Text that does not convert, such as "ten" for a number, keeps the field on
                    // screen too, rather than moving on with no answer.
                    MessageBox.Show("\"" + typed + "\" is not a valid answer for " + (field.Title ?? field.Key) + ".", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else if (field.Required == true)
            {
                // Blank input on a required field is refused here; a blank optional field falls
                // through and is skipped with no entry in _formAnswers.
                MessageBox.Show((field.Title ?? field.Key) + " is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _currentFormFieldIndex++;
            _currentFormMultiselect.Clear();

            if (_currentFormFieldIndex < _activeForm.Fields.Count)
                ShowCurrentFormField();
            else
                SubmitForm();
        }
    }

    /// <summary>
    /// Runs after the last field. Every field is validated again, and a missing one is checked with
    /// a null value; the first error stops the submit with a warning. Otherwise the answers go out,
    /// or null when none were stored, and the next form or another kind of ask takes the card.
    /// </summary>
    private void SubmitForm()
    {
        if (_activeForm == null) return;

        foreach (var field in _activeForm.Fields)
        {
            _formAnswers.TryGetValue(field.Key, out var value);
            var error = FormValidator.ValidateField(field, value);
            if (error != null)
            {
                MessageBox.Show(error, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        FormAnswered?.Invoke(_activeForm.FormId, _formAnswers.Count > 0 ? _formAnswers : null, false);
        if (!_finished)
            SetStatus("Working", "#45D483");
        ShowNextForm();
    }

    /// <summary>
    /// Dismisses the whole active set or form: the answer event is raised with dismiss true and no
    /// answers. The following ShowNext call discards any partial answers. Questions are checked
    /// before forms.
    /// </summary>
    private void CancelQuestion()
    {
        if (_activeQuestions != null)
        {
            QuestionAnswered?.Invoke(_activeQuestions.RequestId, null!, true);
            _currentQuestionIndex = 0;
            _currentMultiselect.Clear();
            if (!_finished)
                SetStatus("Working", "#45D483");
            ShowNextQuestions();
            return;
        }

        if (_activeForm != null)
        {
            FormAnswered?.Invoke(_activeForm.FormId, null!, true);
            _currentFormFieldIndex = 0;
            _currentFormMultiselect.Clear();
            if (!_finished)
                SetStatus("Working", "#45D483");
            ShowNextForm();
        }
    }

    /// <summary>
    /// Sends the decision for the ask on screen, then shows the next queued permission or hands the
    /// card to questions or forms.
    /// </summary>
    private void Answer(AgentPermissionDecision decision)
    {
        var perm = _activePermission;
        if (perm == null)
            return;
        PermissionAnswered?.Invoke(perm.PermissionId, decision);
        if (!_finished)
            SetStatus("Working", "#45D483");
        ShowNextPermission();
    }

    /// <summary>
    /// Starts a scope from the session of the ask on screen and runs that ask and every queued one
    /// through it. Covered asks are answered AllowOnce; the rest return to the queue in their old
    /// order, with the on-screen ask first if it is not covered.
    /// </summary>
    private void ApproveAll()
    {
        var perm = _activePermission;
        if (perm == null)
            return;

        // Approve the ask on screen now, under this scope.
        _approveAll.Start(perm.SessionId);
        ApproveAllBox.Visibility = Visibility.Visible;

        // Anything already waiting that the scope covers is answered the same way
        // rather than prompting for each one in turn.
        var pending = new List<AgentPermissionRequest> { perm };
        // Gathering the asks into a list and clearing the queue first lets the loop re-enqueue
        // uncovered asks without changing the queue it reads.
        pending.AddRange(_permissions);
        _permissions.Clear();
        _activePermission = null;

        foreach (var p in pending)
        {
            if (_approveAll.Covers(p))
                PermissionAnswered?.Invoke(p.PermissionId, AgentPermissionDecision.AllowOnce);
            else
                _permissions.Enqueue(p);
        }

        if (!_finished)
            SetStatus("Working", "#45D483");
        ShowNextPermission();
    }

    /// <summary>
    /// Ends the scope and hides its banner; it runs for Ask again, at the start of each turn, and
    /// when a turn finishes or is stopped.
    /// </summary>
    private void EndApproveAll()
    {
        _approveAll.Stop();
        ApproveAllBox.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Colours are passed as hex strings and parsed on each call, e.g. "#45D483" while working and
    /// "#F2B84B" while a permission waits.
    /// </summary>
    private void SetStatus(string text, string color)
    {
        StatusText.Text = text;
        StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    /// <summary>Shows the card and, unless the user has placed it, puts it in the corner.</summary>
    private void ShowCard()
    {
        // Show runs only when the card is hidden, so repeated calls during a turn only reposition
        // it.
        if (!IsVisible)
            Show();
        if (!_placed)
        {
            // UpdateLayout measures the current content so ActualWidth and ActualHeight are
            // current before use. Height counts as at least 160 here: for a card 120 high on a
            // work area ending at 1040, Top is 1040 − 160 − 16 = 864.
            UpdateLayout();
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - Math.Max(ActualHeight, 160) - 16;
        }
    }

    // ---------------------------------------------------------------- Native calls

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    /// <summary>
    /// Together with GetWindowLong, this reads and rewrites the extended style once, in the
    /// SourceInitialized handler.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    /// <summary>
    /// One status-stream row: a status glyph (and its colour) followed by the step's own
    /// plain-language title. Kept as already-formatted text so the item template stays a
    /// plain binding.
    /// </summary>
    private sealed record StepRow(string Id, string Glyph, string Text, Brush Brush, string Status);
}
