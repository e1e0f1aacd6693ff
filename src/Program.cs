/*
 * Watches a game server's SQL Server databases and posts what happens in the game to a Discord
 * channel. Once the Discord client reports a connection, setup loads item, monster and skill names
 * from three data files into id-to-name maps. It then records the highest game-log number and item
 * key, and snapshots admin levels and the storage type 8 or 9 items of each owner. Four timers
 * then poll on their own thread-pool threads: new game-log rows, new type 9 items, admin levels
 * that appear or change, and items that move into storage type 8. Each handler compares fresh
 * query results with its own high-water mark or snapshot and sends one message per change. The
 * snapshots must be filled before the timers start, or the first polls would report every existing
 * admin and item as new.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using DiscordSharp;
using DiscordSharp.Objects;
using SHN;

namespace GameLog_Monitor
{
    class Program
    {
        /// <summary>
        /// Id-to-name maps filled once in the Connected handler from column 0 (id) and column 2
        /// (name) of each file, and only read afterwards by the timer handlers. A row whose id
        /// repeats or does not convert is skipped by the empty catch, so the first row for an id
        /// wins. A handler lookup on a missing id throws and drops that message.
        /// </summary>
        static Dictionary<int, string> ItemNames = new Dictionary<int, string>();
        static Dictionary<int, string> MobNames = new Dictionary<int, string>();
        static Dictionary<int, string> SkillNames = new Dictionary<int, string>();

        /// <summary>
        /// High-water mark of tGameLog.nLogNo, changed after startup only by the game-log handler.
        /// It is seeded with the current maximum so rows already in the table are never posted. On
        /// an empty table ExecuteScalar returns null and Convert.ToInt64(null) gives 0, so every
        /// row from the first one on is posted.
        /// </summary>
        static long LastReadID = 0;
        /// <summary>
        /// High-water mark of tItem.nItemKey, seeded like LastReadID and changed after startup only
        /// by the item handler.
        /// </summary>
        static long LastReadItemKey = 0;
        /// <summary>
        /// Character number to admin level, seeded at startup and changed after that only by the
        /// admin handler. Entries are never removed, so a character whose level drops below 1
        /// leaves the query and keeps its old value here, with no message.
        /// </summary>
        static Dictionary<int, byte> AdminLevels = new Dictionary<int, byte>();
        /// <summary>
        /// Owner character number to (item key to last seen storage type, 8 or 9). It is seeded at
        /// startup and changed after that only by the equipment handler, which adds and overwrites
        /// entries but never removes any.
        /// </summary>
        static Dictionary<int, Dictionary<long, byte>> EquipedItems = new Dictionary<int, Dictionary<long, byte>>();

        /// <summary>
        /// Created in Main. The handlers use it only to look up the output channel by name at the
        /// start of each run.
        /// </summary>
        static DiscordClient Discord;

        /// <summary>
        /// The server is read from GAMELOG_DATASOURCE when that variable is set; otherwise the
        /// fixed name after ?? is used.
        /// </summary>
        static string DataSource = Environment.GetEnvironmentVariable("GAMELOG_DATASOURCE") ?? "sqlserver.example\\SQLEXPRESS";
        static string Password = "DATABASE_PASSWORD";
        static string UserID = "sa";
        /// <summary>
        /// These two are database names. Every query puts them before "..", which resolves the
        /// table in that database's default schema, e.g. ALROTOR_Character..tItem.
        /// </summary>
        static string Character = "ALROTOR_Character";
        static string GameLog = "ALROTOR_GameLog";

        /// <summary>
        /// Built once at startup; after that the handlers only read its ConnectionString to open
        /// their own connections.
        /// </summary>
        static SqlConnectionStringBuilder ConnectionBuilder;
        /// <summary>
        /// Shared connection used only by the startup queries in the Connected handler.
        /// </summary>
        static SqlConnection Connection;
        /// <summary>
        /// Each timer's Elapsed handler stops the timer on entry and starts it again in its finally
        /// block.
        /// </summary>
        static System.Timers.Timer GameLogTimer;
        static System.Timers.Timer AdminTimer;
        static System.Timers.Timer ItemTimer;
        static System.Timers.Timer EquipTimer;

        static void Main()
        {
            Console.Title = "GameLog Monitor :: Belrarex :: 2016";

            Discord = new DiscordClient("DISCORD_BOT_TOKEN",
                                        true, true);

            Discord.ClientPrivateInformation.Email = "logbot@mail.example";
            Discord.ClientPrivateInformation.Password = "DISCORD_PASSWORD";

            // The login request goes out before Connect. All loading, querying and timer setup
            // happens inside the Connected handler below, so none of it runs until the client
            // raises that event.
            Discord.SendLoginRequest();
            Discord.Connect(false);
            Discord.Connected += (Sender, Args) =>
            {
                Discord.UpdateCurrentGame("the server logs!");

                // The three data files are read from the application's base directory. The
                // encoding is set before Read so names are decoded as ASCII, and Read fills Table,
                // whose rows the loop below walks.
                SHNFile ItemInfo = new SHNFile(String.Format("{0}\\ItemInfo.shn", AppDomain.CurrentDomain.BaseDirectory));
                ItemInfo.SHNEncoding = Encoding.ASCII;
                ItemInfo.Read();

                // Cells are converted with Convert, so a numeric or string cell both work. A cell
                // that is not a valid integer id throws and is skipped.
                foreach (DataRow Row in ItemInfo.Table.Rows)
					try { ItemNames.Add(Convert.ToInt32(Row[0]), Convert.ToString(Row[2])); } catch { }

                SHNFile MobInfo = new SHNFile(String.Format("{0}\\MobInfo.shn", AppDomain.CurrentDomain.BaseDirectory));
                MobInfo.SHNEncoding = Encoding.ASCII;
                MobInfo.Read();

                foreach (DataRow Row in MobInfo.Table.Rows)
					try { MobNames.Add(Convert.ToInt32(Row[0]), Convert.ToString(Row[2])); } catch { }

                SHNFile SkillInfo = new SHNFile(String.Format("{0}\\ActiveSkill.shn", AppDomain.CurrentDomain.BaseDirectory));
                SkillInfo.SHNEncoding = Encoding.ASCII;
                SkillInfo.Read();

                foreach (DataRow Row in SkillInfo.Table.Rows)
					try { SkillNames.Add(Convert.ToInt32(Row[0]), Convert.ToString(Row[2])); } catch { }

                ConnectionBuilder = new SqlConnectionStringBuilder();
                ConnectionBuilder.DataSource = DataSource;
                // The four timer handlers run on thread-pool threads at the same time, and a
                // SqlConnection is not thread-safe, so each run opens its own connection from this
                // builder. MultipleActiveResultSets lets more than one reader be open on one
                // connection at once.
                ConnectionBuilder.MultipleActiveResultSets = true;
                ConnectionBuilder.Password = Password;
                ConnectionBuilder.UserID = UserID;

                Connection = new SqlConnection();
                Connection.ConnectionString = ConnectionBuilder.ConnectionString;
                // The empty catch, here and in the handlers, passes over an Open that fails, so
                // the first query then throws.
                try { Connection.Open(); } catch { }

                // The startup queries run in order on the shared connection. The two TOP 1 … ORDER
                // BY … DESC queries return the largest log number and item key, which become the
                // starting high-water marks.
                using (SqlCommand Command = Connection.CreateCommand())
                {
                    Command.CommandText = String.Format("SELECT TOP 1 nLogNo FROM {0}..tGameLog ORDER BY nLogNo DESC", GameLog);
                    LastReadID = Convert.ToInt64(Command.ExecuteScalar());

                    Command.CommandText = String.Format("SELECT TOP 1 nItemKey FROM {0}..tItem ORDER BY nItemKey DESC", Character);
                    LastReadItemKey = Convert.ToInt64(Command.ExecuteScalar());

                    // Snapshot of characters that are not deleted and have admin level 1 or more.
                    // The admin handler runs the same filter on each tick and compares its results
                    // with this map.
                    Command.CommandText = String.Format("SELECT nCharNo, nAdminLevel FROM {0}..tCharacter WHERE nAdminLevel >= 1 AND bDeleted = '0'", Character);

                    using (SqlDataReader Admins = Command.ExecuteReader())
                    {
                        while (Admins.Read())
                            try { AdminLevels.Add(Convert.ToInt32(Admins["nCharNo"]), Convert.ToByte(Admins["nAdminLevel"])); } catch { }

                        Admins.Close();
                    }

                    // Snapshot of every item whose storage type is 8 or 9, grouped by owner. An
                    // owner's inner map is created on that owner's first row; later rows for the
                    // same owner add into it. Here nothing catches a failing Add, unlike the loops
                    // above.
                    Command.CommandText = String.Format("SELECT nItemKey, nStorageType, nOwner FROM {0}..tItem WHERE nStorageType = '8' OR nStorageType = '9'", Character);

                    using (SqlDataReader Equips = Command.ExecuteReader())
                    {
                        while (Equips.Read())
                        {
                            if (!EquipedItems.ContainsKey(Convert.ToInt32(Equips["nOwner"])))
                                EquipedItems.Add(Convert.ToInt32(Equips["nOwner"]), new Dictionary<long, byte>());

                            EquipedItems[Convert.ToInt32(Equips["nOwner"])].Add(Convert.ToInt64(Equips["nItemKey"]), Convert.ToByte(Equips["nStorageType"]));
                        }
                    }
                }

                // The timers are created and started only after both snapshots are filled, so no
                // handler can see a half-built map.
                GameLogTimer = new System.Timers.Timer();
                GameLogTimer.AutoReset = true;
                GameLogTimer.Elapsed += GameLogTimer_Elapsed;
                // Game log and equipment are polled every 100 ms, while admins and items are
                // polled every 1000 ms. Each interval counts from the end of the previous run.
                GameLogTimer.Interval = 100;
                GameLogTimer.Start();

                AdminTimer = new System.Timers.Timer();
                AdminTimer.AutoReset = true;
                AdminTimer.Elapsed += AdminTimer_Elapsed;
                AdminTimer.Interval = 1000;
                AdminTimer.Start();

                ItemTimer = new System.Timers.Timer();
                ItemTimer.AutoReset = true;
                ItemTimer.Elapsed += ItemTimer_Elapsed;
                ItemTimer.Interval = 1000;
                ItemTimer.Start();

                EquipTimer = new System.Timers.Timer();
                EquipTimer.AutoReset = true;
                EquipTimer.Elapsed += EquipTimer_Elapsed;
                EquipTimer.Interval = 100;
                EquipTimer.Start();
            };

			// System.Timers.Timer raises Elapsed on background thread-pool threads, which would
			// end with the process. This loop keeps Main from returning, so the monitor runs until
			// the process is killed.
			while (true)
			{
				Console.ReadLine();
			}
        }

        /// <summary>
        /// Posts each new tGameLog row as one chat message whose text depends on nType. Within a
        /// run the rows are handled one at a time, 100 ms apart.
        /// </summary>
        private static void GameLogTimer_Elapsed(object Sender, ElapsedEventArgs Args)
        {
            DiscordChannel Channel = Discord.GetChannelByName("whatshappeningingame");
            // The handler stops its own timer first because AutoReset would otherwise fire it
            // again while this run is still reading rows. Start in the finally restarts the
            // interval, also after a run that throws, so the next run begins that long after this
            // one finishes.
            GameLogTimer.Stop();

            try
            {
                // Each run opens and disposes its own connection from the shared builder, so it
                // never touches the startup connection.
                using (SqlConnection Connection = new SqlConnection(ConnectionBuilder.ConnectionString))
                using (SqlCommand Command = Connection.CreateCommand())
                {
                    try { Connection.Open(); } catch { }

                    // Character number to name, rebuilt on every run so characters created since
                    // the last tick can be named. Duplicate numbers keep their first name.
                    Dictionary<int, string> NameByCharNo = new Dictionary<int, string>();
                    Command.CommandText = String.Format("SELECT nCharNo, sID FROM {0}..tCharacter", Character);

                    using (SqlDataReader CharData = Command.ExecuteReader())
                    {
                        while (CharData.Read())
                            try { NameByCharNo.Add(Convert.ToInt32(CharData["nCharNo"]), Convert.ToString(CharData["sID"])); } catch { }

                        CharData.Close();
                    }

                    // LastReadID is formatted into the SQL text, e.g. with LastReadID 1500 the
                    // filter is "nLogNo > 1500", so only rows added since the last read come back.
                    Command.CommandText = String.Format("SELECT * FROM {0}..tGameLog WHERE nLogNo > {1}", GameLog, LastReadID);

                    using (SqlDataReader Logs = Command.ExecuteReader())
                    {
                        while (Logs.Read())
                        {
                            try
                            {
                                // nType selects the message. A type without a case sends nothing,
                                // but its row still advances LastReadID below. Every case begins
                                // the text with dDate formatted as month/day/year and
                                // hours:minutes, with the "||" printed literally and no seconds.
                                switch (Convert.ToInt32(Logs["nType"]))
                                {
                                    case 10:
                                        {
                                            /* Login */
                                            Console.ForegroundColor = ConsoleColor.Green;
                                            // The actor is always looked up from nCharNo. If the
                                            // character is missing from NameByCharNo, the indexer
                                            // throws, the catch below swallows it, and the row is
                                            // never posted.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} Logged in.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])]));
                                            break;
                                        }
                                    case 11:
                                        {
                                            /* Logout */
                                            Console.ForegroundColor = ConsoleColor.Red;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} Logged out.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])]));
                                            break;
                                        }
                                    case 15:
                                        {
                                            /* Teleport (Maps) */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            // For teleports the map name comes from sMap and the
                                            // coordinates from nMapX and nMapY, printed as stored.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} went to {2}. X: {3}. Y: {4}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], Logs["sMap"], Logs["nMapX"], Logs["nMapY"]));
                                            break;
                                        }
                                    case 17:
                                        {
                                            /* New char */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} was created.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])]));
                                            break;
                                        }
                                    case 18:
                                        {
                                            /* Delete char */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} was deleted.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])]));
                                            break;
                                        }
                                    case 30:
                                        {
                                            /* Level up */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            // nInt1 is printed as the new level.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} leveled up to {2}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], Logs["nInt1"]));
                                            break;
                                        }
                                    case 41:
                                        {
                                            /* Killed player */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            // The victim's name is a second NameByCharNo lookup,
                                            // keyed by nTargetCharNo. Either lookup failing drops
                                            // the message.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} killed {2} at {3}. X: {4}. Y: {5}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], NameByCharNo[Convert.ToInt32(Logs["nTargetCharNo"])], Logs["sMap"], Logs["nMapX"], Logs["nMapY"]));
                                            break;
                                        }
                                    case 50:
                                        {
                                            /* Skill Learned */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            // nInt1 holds the skill id, and its name comes from
                                            // SkillNames.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} learned skill {2}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], SkillNames[Convert.ToInt32(Logs["nInt1"])]));
                                            break;
                                        }
                                    case 74:
                                        {
                                            /* Trade item to player */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            // The item name comes from nTargetID through
                                            // ItemNames. nItemKey is printed in parentheses and
                                            // nInt1 as the amount.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} traded {2} ({3}) to {4}. Amount: {5}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], ItemNames[Convert.ToInt32(Logs["nTargetID"])], Logs["nItemKey"], NameByCharNo[Convert.ToInt32(Logs["nTargetCharNo"])], Logs["nInt1"]));
                                            break;
                                        }
                                    case 82:
                                        {
                                            /* Enchant Item */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            // The enchant step is derived as nInt2 minus nInt1.
                                            // For example, nInt1 3 and nInt2 5 give "by 2. Old
                                            // enchant level: 3. New enchant level: 5."
                                            Channel.SendMessage(String.Format("[{0}] :: {1} enchanted {2} by {3}. Old enchant level: {4}. New enchant level: {5}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], Logs["nItemKey"], Convert.ToInt32(Logs["nInt2"]) - Convert.ToInt32(Logs["nInt1"]), Convert.ToInt32(Logs["nInt1"]), Convert.ToInt32(Logs["nInt2"])));
                                            break;
                                        }
                                    case 87:
                                        {
                                            /* Alter item amount */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            // Here nInt2 is printed as the amount taken, nInt1 as
                                            // the new stack size and nBigint1 as the new item key.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} took {2} from {3} ({4}). New stack amount: {5}. New item key: {6}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], Convert.ToInt32(Logs["nInt2"]), ItemNames[Convert.ToInt32(Logs["nTargetID"])], Logs["nItemKey"], Logs["nInt1"], Logs["nBigint1"]));
                                            break;
                                        }
                                    case 89:
                                        {
                                            /* Use item */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            // Unlike the other item cases, this one takes the item
                                            // id from nInt1, and nInt2 is printed as the amount
                                            // left.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} used {2} ({3}). Left with: {4}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], ItemNames[Convert.ToInt32(Logs["nInt1"])], Logs["nItemKey"], Logs["nInt2"]));
                                            break;
                                        }
                                    case 91:
                                        {
                                            /* Trade item from player */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            // Cases 91 and 92 share one layout. nInt1 is the
                                            // amount, nInt2 the price and nBigint1 the new
                                            // balance, with the other party named from
                                            // nTargetCharNo.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} bought {2} ({3}) from {4}. Amount: {5}. Price: {6}. New balance: {7}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], ItemNames[Convert.ToInt32(Logs["nTargetID"])], Logs["nItemKey"], NameByCharNo[Convert.ToInt32(Logs["nTargetCharNo"])], Logs["nInt1"], Logs["nInt2"], Logs["nBigint1"]));
                                            break;
                                        }
                                    case 92:
                                        {
                                            /* Trade item to player */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} sold {2} ({3}) to {4}. Amount: {5}. Price: {6}. New balance: {7}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], ItemNames[Convert.ToInt32(Logs["nTargetID"])], Logs["nItemKey"], NameByCharNo[Convert.ToInt32(Logs["nTargetCharNo"])], Logs["nInt1"], Logs["nInt2"], Logs["nBigint1"]));
                                            break;
                                        }
                                    case 94:
                                        {
                                            /* Deposit bank */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            // For storage deposits and withdrawals, nInt1 is
                                            // printed as the amount and nBigint1 as the new
                                            // balance.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} despoited {2} into storage. New balance: {3}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], Logs["nInt1"], Logs["nBigint1"]));
                                            break;
                                        }
                                    case 95:
                                        {
                                            /* Withdraw bank */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} withdrew {2} from storage. New balance: {3}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], Logs["nInt1"], Logs["nBigint1"]));
                                            break;
                                        }
                                    case 96:
                                        {
                                            /* Exchange Gold to char (from) */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            // In the gold exchange cases 96 and 97, nBigint1 is
                                            // printed as the amount. nInt1 is looked up as the
                                            // other character's number, and nItemKey is printed as
                                            // the new balance.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} received {2} from {3}. New balance: {4}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], Logs["nBigint1"], NameByCharNo[Convert.ToInt32(Logs["nInt1"])], Logs["nItemKey"]));
                                            break;
                                        }
                                    case 97:
                                        {
                                            /* Exchange Gold from char (to) */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} paid {2} to {3}. New balance: {4}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], Logs["nBigint1"], NameByCharNo[Convert.ToInt32(Logs["nInt1"])], Logs["nItemKey"]));
                                            break;
                                        }
                                    case 140:
                                        {
                                            /* Create guild */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            // The guild name is taken from sMap and the guild id
                                            // from nTargetID.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} created guild {2} ({3}).", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], Logs["sMap"], Logs["nTargetID"]));
                                            break;
                                        }
                                    case 510:
                                        {
                                            /* Item taken from world */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} picked up {2} ({3}).", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], ItemNames[Convert.ToInt32(Logs["nTargetID"])], Logs["nItemKey"]));
                                            break;
                                        }
                                    case 511:
                                        {
                                            /* Item dropped (player) */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} dropped {2} ({3}).", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], ItemNames[Convert.ToInt32(Logs["nTargetID"])], Logs["nItemKey"]));
                                            break;
                                        }
                                    case 512:
                                        {
                                            /* Buy from NPC */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} bought {2} ({3}) from NPC. Price: {4}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], ItemNames[Convert.ToInt32(Logs["nTargetID"])], Logs["nItemKey"], Logs["nInt3"]));
                                            break;
                                        }
                                    case 513:
                                        {
                                            /* Sell to NPC */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} sold {2} ({3}) to NPC. Price: {4}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], ItemNames[Convert.ToInt32(Logs["nTargetID"])], Logs["nItemKey"], Logs["nInt3"]));
                                            break;
                                        }
                                    case 600:
                                        {
                                            /* Marriage */
                                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                                            // The names are swapped here: nTargetCharNo is printed
                                            // first as the one who accepted, and nCharNo second as
                                            // the proposer.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} accepeted {2} proposal.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nTargetCharNo"])], NameByCharNo[Convert.ToInt32(Logs["nCharNo"])]));
                                            break;
                                        }
                                    case 910:
                                        {
                                            /* Monster Spawn */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            // The monster name is looked up in MobNames by
                                            // nTargetCharNo, and no character name is used.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} was spawned at {2}. X: {3}. Y: {4}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), MobNames[Convert.ToInt32(Logs["nTargetCharNo"])], Logs["sMap"], Logs["nMapX"], Logs["nMapY"]));
                                            break;
                                        }
                                    case 911:
                                        {
                                            /* Monster killed */
                                            Console.ForegroundColor = ConsoleColor.Cyan;
                                            // nCharNo names the nearby character, and MobNames
                                            // names the monster from nTargetCharNo.
                                            Channel.SendMessage(String.Format("[{0}] :: {1} was near {2} when it was killed at {3}. X: {4}. Y: {5}.", Convert.ToDateTime(Logs["dDate"]).ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Logs["nCharNo"])], MobNames[Convert.ToInt32(Logs["nTargetCharNo"])], Logs["sMap"], Logs["nMapX"], Logs["nMapY"]));
                                            break;
                                        }
                                }
                            }
                            catch { }

                            // Rows may come in any order, so LastReadID moves up to the highest
                            // number read. It moves after every row, even when the try above threw. A
                            // row whose type is unhandled, or whose name, item, skill or monster
                            // lookup fails, is passed over for good and never retried.
                            LastReadID = Math.Max(LastReadID, Convert.ToInt64(Logs["nLogNo"]));
                            // Each row holds the reader open for another 100 ms while the timer is
                            // stopped. For example, 30 new rows keep the handler busy for at least
                            // 3 s before the next poll is scheduled.
                            Thread.Sleep(100);
                        }

                        Logs.Close();
                    }
                }
            }
            finally
            {
                // Also runs when opening or querying throws. That exception still leaves the
                // handler after the timer is restarted.
                GameLogTimer.Start();
            }
        }

        /// <summary>
        /// Posts each item with storage type 9 whose key is above LastReadItemKey. Connection
        /// handling, the name map and the per-row pause match the game-log handler.
        /// </summary>
        private static void ItemTimer_Elapsed(object Sender, ElapsedEventArgs Args)
        {
            DiscordChannel Channel = Discord.GetChannelByName("whatshappeningingame");
            ItemTimer.Stop();

            try
            {
                using (SqlConnection Connection = new SqlConnection(ConnectionBuilder.ConnectionString))
                using (SqlCommand Command = Connection.CreateCommand())
                {
                    try { Connection.Open(); } catch { }

                    Dictionary<int, string> NameByCharNo = new Dictionary<int, string>();
                    Command.CommandText = String.Format("SELECT nCharNo, sID FROM {0}..tCharacter", Character);

                    using (SqlDataReader CharData = Command.ExecuteReader())
                    {
                        while (CharData.Read())
                            try { NameByCharNo.Add(Convert.ToInt32(CharData["nCharNo"]), Convert.ToString(CharData["sID"])); } catch { }

                        CharData.Close();
                    }

                    // Rows with any other storage type are not read here, even when their key is
                    // above the mark. Because the mark only moves on rows this query returns, such
                    // keys can be skipped for good once a later type 9 key passes them.
                    Command.CommandText = String.Format("SELECT * FROM {0}..tItem WHERE nItemKey > {1} AND nStorageType = '9'", Character, LastReadItemKey);

                    using (SqlDataReader Items = Command.ExecuteReader())
                    {
                        while (Items.Read())
                        {
                            try
                            {
                                Console.ForegroundColor = ConsoleColor.DarkCyan;
                                // The item name comes from nItemID through ItemNames, the owner
                                // from nOwner, and nStorage is printed as the slot.
                                Channel.SendMessage(String.Format("[{0}] :: A new {1} was created. Item Key: {2}. Character Name: {3}. Slot: {4}.", Convert.ToDateTime(Items["dDate"]).ToString("MM/dd/yyyy || HH:mm"), ItemNames[Convert.ToInt32(Items["nItemID"])], Items["nItemKey"], NameByCharNo[Convert.ToInt32(Items["nOwner"])], Items["nStorage"]));
                                // LastReadItemKey moves up to this key only after the message is
                                // built and sent. A row that throws does not move it, so on the next
                                // tick it is read again unless a row with a higher key moved past it.
                                LastReadItemKey = Math.Max(LastReadItemKey, Convert.ToInt64(Items["nItemKey"]));
                            }
                            catch { }

                            // The pause sits outside the try, so a row that fails still waits 100
                            // ms.
                            Thread.Sleep(100);
                        }
                    }
                }
            }
            finally
            {
                ItemTimer.Start();
            }
        }

        /// <summary>
        /// Compares the current admin list with AdminLevels and posts one message per character
        /// that newly has a level, or whose level changed. This query returns sID directly, so no
        /// name map is built.
        /// </summary>
        private static void AdminTimer_Elapsed(object Sender, ElapsedEventArgs Args)
        {
            DiscordChannel Channel = Discord.GetChannelByName("whatshappeningingame");
            AdminTimer.Stop();

            try
            {
                using (SqlConnection Connection = new SqlConnection(ConnectionBuilder.ConnectionString))
                using (SqlCommand Command = Connection.CreateCommand())
                {
                    try { Connection.Open(); } catch { }

                    Command.CommandText = String.Format("SELECT nCharNo, sID, nAdminLevel FROM {0}..tCharacter WHERE nAdminLevel >= 1 AND bDeleted = '0'", Character);

                    using (SqlDataReader Admins = Command.ExecuteReader())
                    {
                        while (Admins.Read())
                        {
                            try
                            {
                                // A character not yet known gets its message before it is added.
                                // If building or sending the message throws, it is not added and
                                // is reported again on the next tick.
                                if (!AdminLevels.ContainsKey(Convert.ToInt32(Admins["nCharNo"])))
                                {
                                    Console.ForegroundColor = ConsoleColor.Blue;
                                    // The table has no time for the change, so the message is
                                    // stamped with the local time at which this poll noticed it.
                                    Channel.SendMessage(String.Format("[{0}] :: {1} has gained admin level. Admin Level: {2}.", DateTime.Now.ToString("MM/dd/yyyy || HH:mm"), Admins["sID"], Admins["nAdminLevel"]));
                                    AdminLevels.Add(Convert.ToInt32(Admins["nCharNo"]), Convert.ToByte(Admins["nAdminLevel"]));
                                }
                                else if (AdminLevels[Convert.ToInt32(Admins["nCharNo"])] != Convert.ToInt32(Admins["nAdminLevel"]))
                                {
                                    // The stored byte is compared with the level read as an int.
                                    // For example, stored 2 and read 5 posts "Old Admin Level: 2.
                                    // Admin Level: 5." and then overwrites the stored value.
                                    Console.ForegroundColor = ConsoleColor.Blue;
                                    Channel.SendMessage(String.Format("[{0}] :: {1}s admin level has been changed. Old Admin Level: {2}. Admin Level: {3}.", DateTime.Now.ToString("MM/dd/yyyy || HH:mm"), Admins["sID"], AdminLevels[Convert.ToInt32(Admins["nCharNo"])], Admins["nAdminLevel"]));
                                    AdminLevels[Convert.ToInt32(Admins["nCharNo"])] = Convert.ToByte(Admins["nAdminLevel"]);
                                }
                            }
                            catch { }

                            Thread.Sleep(100);
                        }

                        Admins.Close();
                    }
                }
            }
            finally
            {
                AdminTimer.Start();
            }
        }

        /// <summary>
        /// Reads every item of storage type 8 or 9 on each tick and compares it with EquipedItems.
        /// A message goes out only when an item is seen as type 8 and the map had no entry for it,
        /// or held 9 for it.
        /// </summary>
        private static void EquipTimer_Elapsed(object Sender, ElapsedEventArgs Args)
        {
            DiscordChannel Channel = Discord.GetChannelByName("whatshappeningingame");
            EquipTimer.Stop();

            try
            {
                using (SqlConnection Connection = new SqlConnection(ConnectionBuilder.ConnectionString))
                using (SqlCommand Command = Connection.CreateCommand())
                {
                    try { Connection.Open(); } catch { }

                    // Three per-run maps keyed by character number give the name, level and class
                    // used in the equip message.
                    Dictionary<int, string> NameByCharNo = new Dictionary<int, string>();
                    Dictionary<int, byte> LevelByCharNo = new Dictionary<int, byte>();
                    Dictionary<int, byte> ClassByCharNo = new Dictionary<int, byte>();

                    Command.CommandText = String.Format("SELECT nCharNo, sID, nLevel FROM {0}..tCharacter", Character);

                    using (SqlDataReader CharData = Command.ExecuteReader())
                    {
                        // The name and the level are added in one try. A duplicate number fails on
                        // the name Add, so both maps keep that number's first row. A level that
                        // fails to convert leaves a name without a level, and any message for that
                        // owner then throws.
                        while (CharData.Read())
                            try { NameByCharNo.Add(Convert.ToInt32(CharData["nCharNo"]), Convert.ToString(CharData["sID"])); LevelByCharNo.Add(Convert.ToInt32(CharData["nCharNo"]), Convert.ToByte(CharData["nLevel"])); } catch { }

                        CharData.Close();
                    }

                    // The class comes from a separate table, tCharacterShape. An owner with no row
                    // there cannot be reported, because the class lookup throws.
                    Command.CommandText = String.Format("SELECT nCharNo, nClass FROM {0}..tCharacterShape", Character);

                    using (SqlDataReader CharShapes = Command.ExecuteReader())
                    {
                        while (CharShapes.Read())
                            try { ClassByCharNo.Add(Convert.ToInt32(CharShapes["nCharNo"]), Convert.ToByte(CharShapes["nClass"])); } catch { }
                    }

                    // Unlike the game-log and item handlers, this one has no high-water mark.
                    // Every run scans every type 8 and 9 item, and EquipedItems holds what was
                    // seen last time.
                    Command.CommandText = String.Format("SELECT nItemKey, nStorageType, nOwner, nStorage, nItemID FROM {0}..tItem WHERE nStorageType = '8' OR nStorageType = '9'", Character);

                    using (SqlDataReader Items = Command.ExecuteReader())
                    {
                        while (Items.Read())
                        {
                            try
                            {
                                if (!EquipedItems.ContainsKey(Convert.ToInt32(Items["nOwner"])))
                                    EquipedItems.Add(Convert.ToInt32(Items["nOwner"]), new Dictionary<long, byte>());

                                // A key never seen before posts a message only when it is type 8;
                                // a new type 9 key is recorded silently. The record is added only
                                // after SendMessage returns, so a message that throws leaves the
                                // key unknown and it is tried again next tick.
                                if (!EquipedItems[Convert.ToInt32(Items["nOwner"])].ContainsKey(Convert.ToInt64(Items["nItemKey"])))
                                {
                                    if (Convert.ToByte(Items["nStorageType"]) == 8)
                                    {
                                        Console.ForegroundColor = ConsoleColor.Gray;
                                        // The cast to Class prints the enum member name, e.g. an
                                        // nClass of 16 prints "Mage". A value with no member, such
                                        // as 0 or 26, prints as the bare number.
                                        Channel.SendMessage(String.Format("[{0}] :: {1} ({2}) [{3}] equiped {4}. Item Key: {5}. Slot: {6}.", DateTime.Now.ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Items["nOwner"])], LevelByCharNo[Convert.ToInt32(Items["nOwner"])], (Class)ClassByCharNo[Convert.ToInt32(Items["nOwner"])], ItemNames[Convert.ToInt32(Items["nItemID"])], Items["nItemKey"], Items["nStorage"]));
                                        EquipedItems[Convert.ToInt32(Items["nOwner"])].Add(Convert.ToInt64(Items["nItemKey"]), 8);
                                    }
                                    else
                                    {
                                        EquipedItems[Convert.ToInt32(Items["nOwner"])].Add(Convert.ToInt64(Items["nItemKey"]), 9);
                                    }
                                }
                                else
                                {
                                    // For a known key only a change matters. A change to 8 posts
                                    // and stores 8, and a change to 9 stores 9 silently. A key
                                    // that leaves types 8 and 9 keeps its old entry, so it posts
                                    // again on return only when its stored type was 9.
                                    if (EquipedItems[Convert.ToInt32(Items["nOwner"])][Convert.ToInt64(Items["nItemKey"])] != Convert.ToByte(Items["nStorageType"]))
                                    {
                                        if (Convert.ToByte(Items["nStorageType"]) == 8)
                                        {
                                            Console.ForegroundColor = ConsoleColor.Gray;
                                            Channel.SendMessage(String.Format("[{0}] :: {1} ({2}) [{3}] equiped {4}. Item Key: {5}. Slot: {6}.", DateTime.Now.ToString("MM/dd/yyyy || HH:mm"), NameByCharNo[Convert.ToInt32(Items["nOwner"])], LevelByCharNo[Convert.ToInt32(Items["nOwner"])], (Class)ClassByCharNo[Convert.ToInt32(Items["nOwner"])], ItemNames[Convert.ToInt32(Items["nItemID"])], Items["nItemKey"], Items["nStorage"]));
                                            EquipedItems[Convert.ToInt32(Items["nOwner"])][Convert.ToInt64(Items["nItemKey"])] = 8;
                                        }
                                        else
                                        {
                                            EquipedItems[Convert.ToInt32(Items["nOwner"])][Convert.ToInt64(Items["nItemKey"])] = 9;
                                        }
                                    }
                                }
                            }
                            catch { }

                            // As in the other handlers, the 100 ms pause follows every row,
                            // changed or not. With 500 type 8 and 9 items a pass takes at least 50
                            // s, so the 100 ms interval matters little.
                            Thread.Sleep(100);
                        }

                        Items.Close();
                    }
                }
            }
            finally
            {
                // Restarts the 100 ms interval even after a run that threw, so a failing database
                // is retried about that often.
                EquipTimer.Start();
            }
        }
    }

    /// <summary>
    /// Class numbers 1 through 25 as read from tCharacterShape.nClass. The equipment handler casts
    /// to this type only so the message prints a member name instead of a number.
    /// </summary>
    enum Class
    {
        Fighter = 1,
        CleverFighter = 2,
        Warrior = 3,
        Gladiator = 4,
        Knight = 5,
        Cleric = 6,
        HighCleric = 7,
        Paladin = 8,
        HolyKnight = 9,
        Guardian = 10,
        Archer = 11,
        HawkArcher = 12,
        Scout = 13,
        SharpShooter = 14,
        Ranger = 15,
        Mage = 16,
        WizMage = 17,
        Enchanter = 18,
        Warlock = 19,
        Wizard = 20,
        Trickster = 21,
        Gambit = 22,
        Renegade = 23,
        Spectre = 24,
        Reaper = 25,
    }
}
