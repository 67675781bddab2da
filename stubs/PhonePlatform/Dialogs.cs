// Stand-in for a phone's dialog boxes: answers Xamarin.Forms' page dialogs (DisplayAlert,
// DisplayActionSheet, DisplayPromptAsync) as a person would, from answers queued by the caller.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhonePlatform
{
    public enum DialogKind
    {
        Alert,
        ActionSheet,
        Prompt
    }

    /// <summary>A dialog that was shown and the answer it got.</summary>
    public sealed class DialogRecord
    {
        public DialogKind Kind { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        /// <summary>Alert and prompt: accept, cancel. Action sheet: cancel, destruction, then the buttons.</summary>
        public List<string> Buttons { get; set; }
        /// <summary>bool for an alert (true = accept), the chosen text for an action sheet or prompt, null when dismissed.</summary>
        public object Answer { get; set; }

        public override string ToString()
        {
            var kind = Kind.ToString().ToLowerInvariant();
            var buttons = string.Join("/", Buttons.Where(b => b != null));
            var answer = Kind == DialogKind.Alert ? (Answer is true ? Buttons[0] : Buttons[1]) ?? Answer.ToString() : Answer as string ?? "(dismissed)";
            return Kind == DialogKind.ActionSheet
                ? $"[{kind}] {Title} | {buttons} -> {answer}"
                : $"[{kind}] {Title} | {Message} | {buttons} -> {answer}";
        }
    }

    public static partial class Phone
    {
        static readonly ConcurrentQueue<object> s_answers = new ConcurrentQueue<object>();
        static readonly object s_dialogSubscriber = new object();

        /// <summary>Every dialog shown, in order.</summary>
        public static List<DialogRecord> Dialogs { get; } = new List<DialogRecord>();

        /// <summary>
        /// Queues the answer for the next dialog: bool for an alert (true = accept), the button
        /// text for an action sheet, the typed text for a prompt (null cancels); or a
        /// <c>Func&lt;object&gt;</c> that gives the answer when the dialog shows (what a person reads
        /// then, such as a code sent by SMS).
        /// </summary>
        public static void Answer(object answer) => s_answers.Enqueue(answer);

        static void SubscribeDialogs()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(s_dialogSubscriber, Page.AlertSignalName, (page, args) =>
                Reply(DialogKind.Alert, args.Title, args.Message, new List<string> { args.Accept, args.Cancel },
                    answer => answer is bool b ? b : answer is string s && s == args.Accept, false, answer => args.SetResult((bool)answer)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(s_dialogSubscriber, Page.ActionSheetSignalName, (page, args) =>
                Reply(DialogKind.ActionSheet, args.Title, null, new[] { args.Cancel, args.Destruction }.Concat(args.Buttons ?? Enumerable.Empty<string>()).ToList(),
                    answer => answer as string, args.Cancel, answer => args.SetResult((string)answer)));
            MessagingCenter.Subscribe<Page, PromptArguments>(s_dialogSubscriber, Page.PromptSignalName, (page, args) =>
                Reply(DialogKind.Prompt, args.Title, args.Message, new List<string> { args.Accept, args.Cancel },
                    answer => answer as string, null, answer => args.SetResult((string)answer)));
        }

        /// <summary>Answers a dialog after the current main-thread work, as a tap would.</summary>
        static void Reply(DialogKind kind, string title, string message, List<string> buttons, Func<object, object> convert, object dismissed, Action<object> setResult)
        {
            Post(() =>
            {
                var record = new DialogRecord { Kind = kind, Title = title, Message = message, Buttons = buttons };
                record.Answer = s_answers.TryDequeue(out var answer) ? convert(answer is Func<object> read ? read() : answer) : dismissed;
                lock (Dialogs)
                    Dialogs.Add(record);
                Console.WriteLine(record);
                setResult(record.Answer);
            });
        }
    }
}
