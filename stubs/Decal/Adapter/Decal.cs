// A stand-in for Decal.Adapter, the plugin API of Decal (the Asheron's Call client's plugin host).
// It is not the real Decal: it holds only what UnityAC's PluginCore calls, under Decal's names, and
// the few members its console host (stubs/Decal/Host) uses to play the game client's part.
using System;

namespace Decal.Adapter
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public readonly string Name;

        public FriendlyNameAttribute(string name)
        {
            Name = name;
        }
    }

    // What Decal creates for each plugin class it finds.
    public abstract class PluginBase
    {
        public CoreManager Core { get; private set; }

        protected abstract void Startup();
        protected abstract void Shutdown();

        // The host starts and stops a plugin through these.
        public void Start(CoreManager core)
        {
            Core = core;
            Startup();
        }

        public void Stop()
        {
            Shutdown();
        }
    }

    public sealed class CoreManager
    {
        public readonly CharacterFilter CharacterFilter = new CharacterFilter();
        public readonly HooksWrapper Actions = new HooksWrapper();

        // Text typed into the chat bar; an eaten line never reaches the game.
        public event EventHandler<ChatParserInterceptEventArgs> CommandLineText;
        // A click on a <Tell:IIDString:id:text> link in chat.
        public event EventHandler<ChatClickInterceptEventArgs> ChatNameClicked;
        public event EventHandler<EventArgs> RenderFrame;

        public bool RaiseCommandLineText(string text)
        {
            ChatParserInterceptEventArgs e = new ChatParserInterceptEventArgs(text);
            if (CommandLineText != null) CommandLineText(this, e);
            return e.Eat;
        }

        public bool RaiseChatNameClicked(int id, string text)
        {
            ChatClickInterceptEventArgs e = new ChatClickInterceptEventArgs(id, text);
            if (ChatNameClicked != null) ChatNameClicked(this, e);
            return e.Eat;
        }

        public void RaiseRenderFrame()
        {
            if (RenderFrame != null) RenderFrame(this, EventArgs.Empty);
        }
    }

    public sealed class ChatParserInterceptEventArgs : EventArgs
    {
        public readonly string Text;
        public bool Eat;

        public ChatParserInterceptEventArgs(string text)
        {
            Text = text;
        }
    }

    public sealed class ChatClickInterceptEventArgs : EventArgs
    {
        public readonly int Id;
        public readonly string Text;
        public bool Eat;

        public ChatClickInterceptEventArgs(int id, string text)
        {
            Id = id;
            Text = text;
        }
    }

    public sealed class CharacterFilter
    {
        public string Name = string.Empty;
        public string Server = string.Empty;
        // The character's option bits, as the game client keeps them.
        public int CharacterOptionFlags;

        public event EventHandler LoginComplete;
        public event EventHandler Logoff;

        public void RaiseLoginComplete()
        {
            if (LoginComplete != null) LoginComplete(this, EventArgs.Empty);
        }

        public void RaiseLogoff()
        {
            if (Logoff != null) Logoff(this, EventArgs.Empty);
        }
    }

    public sealed class HooksWrapper
    {
        // Where the host shows chat (text, colour, window) and the chat bar's text.
        public Action<string, int, int> ChatOutput;
        public Action<string> ChatBarOutput;

        public void AddChatText(string text, int color, int window)
        {
            if (ChatOutput != null) ChatOutput(text, color, window);
        }

        // Fills the game's chat bar, ready for the player to finish and send.
        public void SetChatBarText(string text)
        {
            if (ChatBarOutput != null) ChatBarOutput(text);
        }
    }
}
