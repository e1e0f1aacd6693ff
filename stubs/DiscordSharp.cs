// Stand-in for the DiscordSharp chat library: the chat service it signs in to can't be reached
// here, so nothing is checked at sign-in and each message is printed to standard output.
using System;
using System.Threading;
using DiscordSharp.Objects;

namespace DiscordSharp
{
    public class DiscordClient
    {
        public ClientPrivateInformation ClientPrivateInformation = new ClientPrivateInformation();

        /// <summary>
        /// Raised once, from another thread, as soon as a handler is attached after Connect.
        /// </summary>
        public event EventHandler Connected;

        public DiscordClient(string Token, bool IsBotAccount, bool EnableLogging)
        {
        }

        public void SendLoginRequest()
        {
        }

        public void Connect(bool UseDotNetWebsocket)
        {
            new Thread(() =>
            {
                while (Connected == null)
                    Thread.Sleep(10);

                Connected(this, EventArgs.Empty);
            }).Start();
        }

        public void UpdateCurrentGame(string Game)
        {
            Console.WriteLine(String.Format("Playing {0}", Game));
        }

        public DiscordChannel GetChannelByName(string Name)
        {
            return new DiscordChannel(Name);
        }
    }

    public class ClientPrivateInformation
    {
        public string Email;
        public string Password;
    }
}

namespace DiscordSharp.Objects
{
    public class DiscordChannel
    {
        readonly string Name;

        public DiscordChannel(string Name)
        {
            this.Name = Name;
        }

        public void SendMessage(string Message)
        {
            Console.WriteLine(String.Format("#{0}: {1}", Name, Message));
        }
    }
}
