/*
 * Checks the embedded question bank and the Engine that draws from it. The bank test recomputes
 * each question's arithmetic and compares it with the stored answer. It gathers every operand,
 * intermediate value and answer into one list, which must lie within the question's range. The
 * engine tests share a Settings object with Engine and read its State to see how answers,
 * completion and range choice change it, setting State.Due directly before calling Next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MelsaTia.Tests
{
    public class LessonTests
    {
        // The bank as Main.MainEntry loads it: the manifest resource of BelsaBex, read with Store.Json.
        internal static List<Question> Bank()
        {
            // If the resource name doesn't match, GetManifestResourceStream returns null and the
            // StreamReader constructor throws ArgumentNullException.
            using (var stream = typeof(Engine).Assembly.GetManifestResourceStream("questions.json"))
            using (var reader = new StreamReader(stream))
                return Store.Json.Deserialize<List<Question>>(reader.ReadToEnd());
        }

        // The running values of "a + b - c": the first operand, then each step.
        static List<int> Steps(string expression)
        {
            var tokens = expression.Split(' ');
            var steps = new List<int> { int.Parse(tokens[0]) };
            // Tokens alternate operand and sign, so odd indices are signs: "3 + 4 - 2" yields 3,
            // 7, 5. Any other sign throws FormatException.
            for (int i = 1; i < tokens.Length; i += 2)
                steps.Add(tokens[i] == "+" ? steps.Last() + int.Parse(tokens[i + 1]) : tokens[i] == "-" ? steps.Last() - int.Parse(tokens[i + 1]) : throw new FormatException(expression));
            return steps;
        }

        [Fact]
        public void BankKeepsItsRules()
        {
            var bank = Bank();
            foreach (var q in bank)
            {
                string what = Store.Json.Serialize(q);
                Assert.True(Engine.Labels.ContainsKey(q.Mode), what);
                Assert.True(q.Max == 10 || q.Max == 20, what);
                Assert.False(string.IsNullOrWhiteSpace(q.Instruction), what);
                Assert.NotNull(q.Parts);
                var numbers = new List<int>(q.Parts);
                if (q.Mode == "compare")
                {
                    int left, right;
                    // Object questions compare two counts; the others compare two expressions
                    // whose intermediate values must also stay in range.
                    if (q.Objects) { left = q.LeftCount; right = q.RightCount; numbers.AddRange(new[] { left, right }); }
                    else
                    {
                        var l = Steps(q.Left); var r = Steps(q.Right);
                        left = l.Last(); right = r.Last(); numbers.AddRange(l.Concat(r));
                    }
                    Assert.Equal(left < right ? "<" : left > right ? ">" : "=", q.Result);
                }
                else
                {
                    int value = int.Parse(q.Result);
                    // The round trip through int rejects non-canonical answers such as "07" or
                    // "+7" that still parse.
                    Assert.Equal(value.ToString(), q.Result);
                    Assert.InRange(value, 0, q.Max);
                    numbers.Add(value);
                    if (q.Mode.StartsWith("split") || q.Mode == "combine")
                    {
                        Assert.Equal(q.Whole, q.Parts.Sum());
                        // split2 and split3 fix the number of parts; other split modes and combine
                        // allow two or three.
                        Assert.Contains(q.Parts.Length, q.Mode == "split2" ? new[] { 2 } : q.Mode == "split3" ? new[] { 3 } : new[] { 2, 3 });
                        Assert.Equal(q.Mode == "combine" ? q.Whole : q.Parts[q.Missing], value);
                        numbers.Add(q.Whole);
                    }
                    else
                    {
                        Assert.EndsWith(" = ?", q.Equation);
                        // Dropping the trailing " = ?" leaves the bare expression. A mode ending
                        // in 2 gives two running values, that is one operator; other modes give
                        // three.
                        var steps = Steps(q.Equation.Substring(0, q.Equation.Length - 4));
                        Assert.Equal(q.Mode.EndsWith("2") ? 2 : 3, steps.Count);
                        Assert.Equal(value, steps.Last());
                        Assert.All(steps, s => Assert.InRange(s, 0, q.Max));
                        // Mixed equations give "+-" because '+' sorts before '-' in character
                        // order.
                        string signs = new string(q.Equation.Where(c => c == '+' || c == '-').Distinct().OrderBy(c => c).ToArray());
                        Assert.Equal(q.Mode.StartsWith("add") ? "+" : q.Mode.StartsWith("sub") ? "-" : "+-", signs);
                        numbers.AddRange(steps);
                    }
                }
                Assert.All(numbers, n => Assert.InRange(n, 0, q.Max));
                // A 20-range question must use some number above 10, so it differs from a 10-range
                // one.
                Assert.True(q.Max == 10 || numbers.Any(n => n > 10), what);
            }
            foreach (var mode in Engine.Labels.Keys)
                foreach (var max in new[] { 10, 20 })
                    Assert.True(bank.Where(q => q.Mode == mode && q.Max == max).Select(q => Store.Json.Serialize(q)).Distinct().Count() >= 17, mode + " " + max);
            Assert.Contains(bank, q => q.Mode == "combine" && q.Max == 10 && q.Whole == 10);
        }

        [Fact]
        public void RightAnswersUnlockAndWrongOnesKeepTheQuestion()
        {
            var settings = new Settings { Minutes = 15, Questions = 3, Range = "10", Modes = new[] { "add2", "compare" } };
            var engine = new Engine(settings, Bank());
            settings.State.Due = true;
            var first = engine.Next();
            // A wrong answer returns false, counts a mistake and keeps the same question object
            // for the next call.
            Assert.False(engine.Answer("99"));
            Assert.Same(first, engine.Next());
            Assert.Equal(1, settings.State.Mistakes);
            Assert.Equal(0, settings.State.Correct);
            Assert.False(engine.Complete());
            var modes = new HashSet<string>();
            for (int i = 0; i < 3; i++)
            {
                var q = engine.Next();
                Assert.Equal(10, q.Max);
                modes.Add(q.Mode);
                Assert.True(engine.Answer(q.Result));
                // Only the third correct answer ends the round, after which the round is complete
                // or no longer due.
                Assert.Equal(i < 2, !engine.Complete() && settings.State.Due);
            }
            Assert.Subset(new HashSet<string>(settings.Modes), modes);
            Assert.False(settings.State.Due);
            Assert.Equal(0, settings.State.Correct);
            // Completion clears Due, resets Correct and restarts the countdown at 15 × 60 = 900
            // seconds.
            Assert.Equal(900, settings.State.Remaining);
            Assert.False(engine.Answer(first.Result));
        }

        [Fact]
        public void MixedRangeAlternatesAndOneModeAvoidsItsLastSixteen()
        {
            var settings = new Settings { Questions = 50, Range = "mixed", Modes = new[] { "split3" } };
            var engine = new Engine(settings, Bank());
            settings.State.Due = true;
            var seen = new List<string>();
            for (int i = 0; i < 40; i++)
            {
                var q = engine.Next();
                Assert.Equal("split3", q.Mode);
                // Mixed range starts at 10 and alternates with 20 on every question.
                Assert.Equal(i % 2 == 0 ? 10 : 20, q.Max);
                string key = Store.Json.Serialize(q);
                // No question repeats any of the previous 16 served, compared by serialized form.
                Assert.DoesNotContain(key, seen.Skip(Math.Max(0, seen.Count - 16)));
                seen.Add(key);
                Assert.True(engine.Answer(q.Result));
            }
            var empty = new Engine(new Settings { Modes = new[] { "add3" } }, new List<Question>());
            Assert.ThrowsAny<Exception>(() => empty.Next());
        }
    }
}
