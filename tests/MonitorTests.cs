using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MySqlConnector;
using Xunit;

namespace GameLog_Monitor.Tests
{
    /// <summary>
    /// Starts the built program once, as the README's start does, on databases made afresh from
    /// src/schema.sql with a few rows that exist before start-up, and waits until it is live.
    /// </summary>
    public class MonitorFixture : IDisposable
    {
        /// <summary>
        /// Inserted log and item rows carry this value, and the expected lines show it formatted as
        /// MM/dd/yyyy || HH:mm, so those posts carry the row's own date rather than the time of
        /// detection.
        /// </summary>
        public static readonly DateTime LogDate = new DateTime(2026, 12, 13, 22, 30, 0);
        /// <summary>
        /// Text of the first Alice login posted after start-up, or null if none came in all twenty
        /// tries.
        /// </summary>
        public readonly string FirstLine;
        readonly Process Monitor;
        /// <summary>
        /// Filled by the process's output-reading thread and drained by NextLine, which can block
        /// on it for up to a timeout.
        /// </summary>
        readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

        public MonitorFixture()
        {
            // Dropping both databases first gives every run the same empty state before schema.sql
            // recreates them; the script must be in the test output folder.
            Execute("DROP DATABASE IF EXISTS ALROTOR_Character; DROP DATABASE IF EXISTS ALROTOR_GameLog; " + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            // These rows exist before the program starts, so none of them may be posted; every @p0
            // binds to LogDate through Execute.
            Execute("INSERT INTO ALROTOR_Character.tCharacter VALUES (1, 'Alice', 12, 0, 0), (2, 'Bob', 30, 2, 0); " +
                    "INSERT INTO ALROTOR_Character.tCharacterShape VALUES (1, 6), (2, 16); " +
                    "INSERT INTO ALROTOR_Character.tItem VALUES (100, 1, 1, 9, 0, @p0), (101, 3, 2, 8, 1, @p0); " +
                    "INSERT INTO ALROTOR_GameLog.tGameLog (nType, dDate, nCharNo) VALUES (10, @p0, 2)", LogDate);

            ProcessStartInfo Start = new ProcessStartInfo("dotnet", "GameLogMonitor.dll");
            Start.WorkingDirectory = AppContext.BaseDirectory;
            // Points the program at the local database server.
            Start.Environment["GAMELOG_DATASOURCE"] = "localhost";
            Start.RedirectStandardInput = true;
            Start.RedirectStandardOutput = true;
            Monitor = new Process { StartInfo = Start };
            // A null Data marks the end of the stream when the process exits, so it is not queued.
            Monitor.OutputDataReceived += (Sender, Args) => { if (Args.Data != null) Lines.Add(Args.Data); };
            Monitor.Start();
            // Asynchronous reading may only begin after Start, and the handler is attached before
            // it so no line is lost.
            Monitor.BeginOutputReadLine();

            Assert.Equal("Playing the server logs!", NextLine(30000));
            // Rows logged before the program has read its starting point are never posted, so log
            // in until one login is.
            for (int Try = 0; FirstLine == null && Try < 20; Try++)
            {
                // Each try adds one Alice login and waits up to 3 seconds for a line, about a
                // minute over twenty tries.
                Execute("INSERT INTO ALROTOR_GameLog.tGameLog (nType, dDate, nCharNo) VALUES (10, @p0, 1)", LogDate);
                FirstLine = NextLine(3000);
            }
        }

        /// <summary>
        /// Runs the SQL and returns the first column of its first row, or null.
        /// </summary>
        public object Execute(string Sql, params object[] Values)
        {
            using (MySqlConnection Connection = new MySqlConnection("Server=localhost;User ID=sa;Password=DATABASE_PASSWORD"))
            using (MySqlCommand Command = new MySqlCommand(Sql, Connection))
            {
                // Values bind by position: Execute(sql, Key, LogDate) binds Key to @p0 and LogDate
                // to @p1.
                for (int i = 0; i < Values.Length; i++)
                    Command.Parameters.AddWithValue(String.Format("@p{0}", i), Values[i]);

                Connection.Open();
                return Command.ExecuteScalar();
            }
        }

        /// <summary>
        /// The next line the program prints, or null when none comes within the time given.
        /// </summary>
        public string NextLine(int Milliseconds = 10000)
        {
            string Line;
            // TryTake gives false when nothing is queued within the timeout, which becomes null.
            return Lines.TryTake(out Line, Milliseconds) ? Line : null;
        }

        public void Dispose()
        {
            // Passing true also ends any child processes of the program.
            Monitor.Kill(true);
        }
    }

    /// <summary>
    /// One test a job. Each takes exactly the lines it causes, so a line that should not have been
    /// posted shows up where another was expected.
    /// </summary>
    public class MonitorTests : IClassFixture<MonitorFixture>
    {
        readonly MonitorFixture Fixture;

        public MonitorTests(MonitorFixture Fixture)
        {
            this.Fixture = Fixture;
        }

        /// <summary>
        /// The two lines that a message detected now may carry, the minute changing in between.
        /// </summary>
        static string[] Now(DateTime Before, string Message)
        {
            // A minute may roll over between Before and the post; for example, Before at
            // 10:59:59.9 and detection at 11:00:00.1 yield texts ending in 10:59 and 11:00, and
            // either is accepted.
            return new[] { Before, DateTime.Now }.Select(When => String.Format("#whatshappeningingame: [{0}] :: {1}", When.ToString("MM/dd/yyyy || HH:mm"), Message)).ToArray();
        }

        [Fact]
        public void StartUpPostsNothingThatExistedBefore()
        {
            // Bob's login, Bob's admin level, item 100 of type 9 and item 101 of type 8 were there
            // before start-up.
            Assert.Equal("#whatshappeningingame: [12/13/2026 || 22:30] :: Alice Logged in.", Fixture.FirstLine);
            // 2.5 seconds of silence shows that no seed row and no extra login was posted.
            Assert.Null(Fixture.NextLine(2500));
        }

        [Fact]
        public void GameLogRowsPostWithTheirNames()
        {
            // One insert of four rows; the lines below are expected in the order of the rows, with
            // character numbers 1 and 2 shown as Alice and Bob.
            Fixture.Execute("INSERT INTO ALROTOR_GameLog.tGameLog (nType, dDate, nCharNo, nTargetCharNo, nTargetID, nInt1, nItemKey, sMap, nMapX, nMapY) VALUES " +
                            "(41, @p0, 1, 2, NULL, NULL, NULL, 'Field', 5, 6), (510, @p0, 2, NULL, 2, NULL, 300, NULL, NULL, NULL), " +
                            "(50, @p0, 2, NULL, NULL, 3, NULL, NULL, NULL, NULL), (910, @p0, NULL, 2, NULL, NULL, NULL, 'Cave', 7, 8)", MonitorFixture.LogDate);

            Assert.Equal("#whatshappeningingame: [12/13/2026 || 22:30] :: Alice killed Bob at Field. X: 5. Y: 6.", Fixture.NextLine());
            Assert.Equal("#whatshappeningingame: [12/13/2026 || 22:30] :: Bob picked up Red Potion (300).", Fixture.NextLine());
            Assert.Equal("#whatshappeningingame: [12/13/2026 || 22:30] :: Bob learned skill Fireball.", Fixture.NextLine());
            Assert.Equal("#whatshappeningingame: [12/13/2026 || 22:30] :: Cave Bat was spawned at Cave. X: 7. Y: 8.", Fixture.NextLine());
        }

        [Fact]
        public void UnhandledAndUnknownRowsPostNothingAndLaterRowsStillPost()
        {
            // Type 999 and a login by unknown character 99 must print nothing, so the first line
            // taken has to be the third row's logout; any line from the first two fails the
            // equality.
            Fixture.Execute("INSERT INTO ALROTOR_GameLog.tGameLog (nType, dDate, nCharNo) VALUES (999, @p0, 1), (10, @p0, 99), (11, @p0, 2)", MonitorFixture.LogDate);

            Assert.Equal("#whatshappeningingame: [12/13/2026 || 22:30] :: Bob Logged out.", Fixture.NextLine());
        }

        [Fact]
        public void NewItemPostsItsNameKeyOwnerAndSlot()
        {
            // Item 200 is new to the program: the posted key is the first value, owner 2 is Bob
            // and slot 5 is the fifth value.
            Fixture.Execute("INSERT INTO ALROTOR_Character.tItem VALUES (200, 4, 2, 9, 5, @p0)", MonitorFixture.LogDate);

            Assert.Equal("#whatshappeningingame: [12/13/2026 || 22:30] :: A new Oak Bow was created. Item Key: 200. Character Name: Bob. Slot: 5.", Fixture.NextLine());
        }

        [Fact]
        public void AdminLevelGainAndChangePost()
        {
            DateTime Before = DateTime.Now;
            Fixture.Execute("UPDATE ALROTOR_Character.tCharacter SET nAdminLevel = 1 WHERE nCharNo = 1");
            // Going from 0 to 1 posts a gain; the next change, from a non-zero level, posts old
            // and new levels.
            Assert.Contains(Fixture.NextLine(), Now(Before, "Alice has gained admin level. Admin Level: 1."));

            Before = DateTime.Now;
            Fixture.Execute("UPDATE ALROTOR_Character.tCharacter SET nAdminLevel = 2 WHERE nCharNo = 1");
            Assert.Contains(Fixture.NextLine(), Now(Before, "Alices admin level has been changed. Old Admin Level: 1. Admin Level: 2."));
        }

        [Fact]
        public void EquipPostsAndUnequipDoesNot()
        {
            DateTime Before = DateTime.Now;
            // Moving item 100 from storage type 9 to 8 counts as equipping; 12 is Alice's seeded
            // level and the bracketed class follows her seeded shape row.
            Fixture.Execute("UPDATE ALROTOR_Character.tItem SET nStorageType = 8 WHERE nItemKey = 100");
            Assert.Contains(Fixture.NextLine(), Now(Before, "Alice (12) [Cleric] equiped Short Sword. Item Key: 100. Slot: 0."));

            // Back to 9 posts nothing; once that is seen, a second move to 8 posts again.
            Fixture.Execute("UPDATE ALROTOR_Character.tItem SET nStorageType = 9 WHERE nItemKey = 100");
            // One second of silence shows that unequipping posts nothing.
            Assert.Null(Fixture.NextLine(1000));
            Before = DateTime.Now;
            Fixture.Execute("UPDATE ALROTOR_Character.tItem SET nStorageType = 8 WHERE nItemKey = 100");
            Assert.Contains(Fixture.NextLine(), Now(Before, "Alice (12) [Cleric] equiped Short Sword. Item Key: 100. Slot: 0."));
        }

        [Fact]
        public void EachMonitorGoesOnAfterItsQueryFails()
        {
            // While tCharacter is away, every monitor's query throws.
            Fixture.Execute("RENAME TABLE ALROTOR_Character.tCharacter TO ALROTOR_Character.tCharacterAway");
            // Gives the monitors time to poll and fail while the table is missing.
            Thread.Sleep(2000);
            Fixture.Execute("RENAME TABLE ALROTOR_Character.tCharacterAway TO ALROTOR_Character.tCharacter");

            // The four checks that follow each need a different monitor to have kept running: game
            // log, new item, admin level and equip.
            Fixture.Execute("INSERT INTO ALROTOR_GameLog.tGameLog (nType, dDate, nCharNo) VALUES (17, @p0, 2)", MonitorFixture.LogDate);
            Assert.Equal("#whatshappeningingame: [12/13/2026 || 22:30] :: Bob was created.", Fixture.NextLine());

            // One above the current maximum can't collide with items that other tests added,
            // whatever order they ran in.
            long Key = Convert.ToInt64(Fixture.Execute("SELECT MAX(nItemKey) + 1 FROM ALROTOR_Character.tItem"));
            Fixture.Execute("INSERT INTO ALROTOR_Character.tItem VALUES (@p0, 3, 2, 9, 7, @p1)", Key, MonitorFixture.LogDate);
            Assert.Equal(String.Format("#whatshappeningingame: [12/13/2026 || 22:30] :: A new Leather Cap was created. Item Key: {0}. Character Name: Bob. Slot: 7.", Key), Fixture.NextLine());

            DateTime Before = DateTime.Now;
            Fixture.Execute("UPDATE ALROTOR_Character.tCharacter SET nAdminLevel = 3 WHERE nCharNo = 2");
            // Bob's seeded level 2 is reported as the old level.
            Assert.Contains(Fixture.NextLine(), Now(Before, "Bobs admin level has been changed. Old Admin Level: 2. Admin Level: 3."));

            Before = DateTime.Now;
            Fixture.Execute("UPDATE ALROTOR_Character.tItem SET nStorageType = 8 WHERE nItemKey = @p0", Key);
            // Level 30 and Mage follow Bob's seeded character and shape rows.
            Assert.Contains(Fixture.NextLine(), Now(Before, String.Format("Bob (30) [Mage] equiped Leather Cap. Item Key: {0}. Slot: 7.", Key)));
        }
    }
}
