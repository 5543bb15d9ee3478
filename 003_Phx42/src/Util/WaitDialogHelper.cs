/*
 * Runs a background loop that changes a dialog's bottom message about every five seconds until the
 * dialog closes. The first changes show plain wait messages. After that, a small state machine
 * shows a joke lead-in once, then jokes as a setup followed by a punchline. Indexes and branch
 * choices come from the stopwatch's reading at each change, so which message or joke appears
 * varies from run to run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using Phx42.Resources;
using Phx42.ViewModels;
// ReSharper disable AsyncConverter.AsyncAwaitMayBeElidedHighlighting

namespace Phx42.Util
{
    public class WaitDialogHelper
    {
        /// <summary>
        /// One pass goes from Regular to LeadIn to Joke1 to Joke2. From Joke2, the next joke may
        /// start directly, without the lead-in.
        /// </summary>
        private enum WaitState
        {
            Regular,
            LeadIn,
            Joke1,
            Joke2
        }


        readonly string _jokeLeadIn = "Want to hear a joke while we wait?";
        /// <summary>
        /// Item1 is shown in the Joke1 step and Item2 in the Joke2 step that follows it.
        /// </summary>
        readonly List<(string, string )> _badJokes = new List<(string, string )>() 
        {
            ("Did you hear about the restaurant on the moon?","Great food, no atmosphere"),
            ("Why did the scarecrow win an award?","Because he was outstanding in his field"),
            ("What's orange and sounds like a parrot?","A carrot"),
            ("Where do you find a cow with no legs?","Right where you left it"),
            ("Why did the Clydesdale give the pony a glass of water?","Because he was a little horse"),
            ("Why shouldn’t you write with a broken pencil?","Because it’s pointless"),
            ("Why do seagulls fly over the sea?","Because if they flew over a bay, they would be bagels")
        };

        readonly string[] _waitMessages = {AppResources.PleaseWait, AppResources.GeezTakingWhile, AppResources.YesStillWorking, AppResources.TakingWhileDontQuit,
            AppResources.AlmostThere, AppResources.TickTock, AppResources.SorryForDelay};


        /// <summary>
        /// The returned task completes once the dialog is null or reports IsClosed; callers may
        /// leave it running alongside their own work.
        /// </summary>
        public Task StartWaitMessageCycle(UpdatableDialogViewModel dialog)
        {
            return Task.Run(async () =>
            {
                var currentState = WaitState.Regular;
                var jokeIndex = 0;
                var sw = Stopwatch.StartNew();
                var alreadyLeadIn = false;
                var nonJokeInit = 0;
                // An exception inside the loop, such as one from setting MessageBottom, ends the
                // loop and the task completes without error.
                try
                {
                    while (dialog != null && !dialog.IsClosed)
                    {
                        // The check runs every 321 ms, so a change comes a little after 5000 ms,
                        // somewhere up to about 5.3 s.
                        if (sw.ElapsedMilliseconds > 5000)
                        {
                            // The first six changes show plain wait messages, counted only when
                            // the culture's language is English; otherwise jokes never start.
                            if (nonJokeInit < 6)
                            {
                                // The tick count just past five seconds picks the entry, so the
                                // same message can appear twice in a row.
                                dialog.MessageBottom = _waitMessages[sw.ElapsedTicks % _waitMessages.Length];
                                if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "en")
                                {
                                    nonJokeInit++;
                                }
                            }
                            else if (currentState == WaitState.Regular || currentState == WaitState.Joke2)
                            {
                                // Roughly one change in four passes this test. For example, 5124
                                // ms gives 5124 % 4 = 0, so the lead-in is shown, while 5123 gives
                                // 3 and falls through to a wait message.
                                if( sw.ElapsedMilliseconds % 4 == 0 && !alreadyLeadIn)
                                {
                                    currentState = WaitState.LeadIn;
                                    dialog.MessageBottom = _jokeLeadIn;
                                    alreadyLeadIn = true;
                                }else if (sw.ElapsedMilliseconds % 4 == 0)
                                {
                                    // For example, 5124 % 7 = 0 would pick the first joke.
                                    jokeIndex = (int) (sw.ElapsedMilliseconds % _badJokes.Count);
                                    dialog.MessageBottom = _badJokes[jokeIndex].Item1;
                                    currentState = WaitState.Joke1;
                                }
                                else
                                {
                                    dialog.MessageBottom = _waitMessages[sw.ElapsedTicks % _waitMessages.Length];
                                }
                            }
                            else if (currentState == WaitState.LeadIn)
                            {
                                // After the lead-in, the next change always shows a setup,
                                // whatever the stopwatch reads.
                                jokeIndex = (int)(sw.ElapsedMilliseconds % _badJokes.Count);
                                dialog.MessageBottom = _badJokes[jokeIndex].Item1;
                                currentState = WaitState.Joke1;
                            }
                            else if (currentState == WaitState.Joke1)
                            {
                                // jokeIndex is kept from the setup step, so the punchline belongs
                                // to the same joke.
                                dialog.MessageBottom = _badJokes[jokeIndex].Item2;
                                currentState = WaitState.Joke2;
                            }


                            // The restart makes the next change wait another full five seconds.
                            sw.Restart();
                        }

                        // This delay is the longest time a closed dialog can go unnoticed.
                        await Task.Delay(321);
                    }
                }
                catch (Exception)
                {
                    
                }
            });
        }
    }
}
