/*
 * Backs the notification-area icon: it holds the icon path, the tooltip and the visibility of the
 * Disconnect menu item, and raises change notifications so bound controls refresh. ChangeIcon
 * switches all three between the connected and disconnected looks. ClientConnected forwards a
 * connection to an open settings window on that window's dispatcher. Menu actions are
 * DelegateCommand objects whose availability checks prevent opening a second settings or about
 * window while one is loaded. Each window they open becomes the application's main window, which
 * is what the hide command closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace TorlaVel
{
    public class TrayIconViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Holds the last window each show command created; the reference survives closing, so
        /// IsLoaded rather than null tells whether the window is open.
        /// </summary>
        private CustomSettings settingsWindow;
        private About aboutWindow;
        private string iconPath;
        private string toolTipMessage;
        private Visibility disconnectMenuItemVisible;

        private const string ActiveMessage = "Your mobile device is connected to Alnotix";
        private const string InactiveMessage = "Connect your mobile device to Alnotix";

        /// <summary>
        /// Starts in the same state that ChangeIcon(false) produces.
        /// </summary>
        public TrayIconViewModel()
        {
            IconPath = @"/Icons/Inactive.ico";
            ToolTipMessage = InactiveMessage;
            DisconnectMenuItemVisible = Visibility.Collapsed;
        }

        public Visibility DisconnectMenuItemVisible
        {
            get { return disconnectMenuItemVisible; }
            set { disconnectMenuItemVisible = value; OnPropertyChanged("DisconnectMenuItemVisible"); }
        }

        public string IconPath
        {
            get { return iconPath; }
            set { iconPath = value; OnPropertyChanged("IconPath"); }
        }
        public string ToolTipMessage
        {
            get { return toolTipMessage; }
            set { toolTipMessage = value; OnPropertyChanged("ToolTipMessage"); }
        }

        public void ClientConnected()
        {
            if (settingsWindow != null)
            {
                // Marshalling onto the window's dispatcher lets callers on other threads reach the
                // window, and Invoke blocks until the update has run. Nothing happens if no
                // settings window was ever created.
                settingsWindow.Dispatcher.Invoke(
                    UpdateUIOnConnected
                    );
            }
        }

        private void UpdateUIOnConnected()
        {
            // A closed window keeps its reference but is no longer loaded, so it is skipped.
            if (settingsWindow.IsLoaded)
            {
                settingsWindow.ClientConnected();
            }
        }

        /// <summary>
        /// Each setter raises its own notification, so every call fires three change notifications
        /// even when the state is unchanged.
        /// </summary>
        public void ChangeIcon(bool active)
        {
            if (active)
            {
                IconPath = @"/Icons/Active.ico";
                ToolTipMessage = ActiveMessage;
                DisconnectMenuItemVisible = Visibility.Visible;
            }
            else
            {
                IconPath = @"/Icons/Inactive.ico";
                ToolTipMessage = InactiveMessage;
                DisconnectMenuItemVisible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Raised by DisconnectCommand, which reports itself unavailable while nothing is
        /// subscribed.
        /// </summary>
        public event Action Disconnected;

        public ICommand ShowSettingsCommand
        {
            get
            {
                // Each read of the property builds a new command object, and its lambdas read the
                // fields when they run, so their checks always see the current windows.
                return new DelegateCommand
                {
                    CanExecuteFunc = () => settingsWindow == null || settingsWindow.IsLoaded == false,
                    CommandAction = () =>
                    {
                        // Uses the headset named by the saved selectedHeadset setting, and falls
                        // back to the one named Default when that lookup returns null.
                        settingsWindow = new CustomSettings(UserSettingsUtils.GetHeadset((string)Properties.Settings.Default["selectedHeadset"]) ?? UserSettingsUtils.GetHeadset("Default"));
                        // Making it the main window is what lets HideWindowCommand close it.
                        Application.Current.MainWindow = settingsWindow;
                        settingsWindow.Show();
                    }
                };
            }
        }

        public ICommand WhatIsNewCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => true,
                    CommandAction = () =>
                    {
                        System.Diagnostics.Process.Start("http://vendor.example/whats-new/");
                    }
                };
            }
        }

        public ICommand ShowAboutCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => aboutWindow == null || aboutWindow.IsLoaded == false,
                    CommandAction = () =>
                    {
                        // A new About window is built on each execution; the previous instance is
                        // not reused.
                        aboutWindow = new About();
                        Application.Current.MainWindow = aboutWindow;
                        aboutWindow.Show();
                    }
                };
            }
        }

        /// <summary>
        /// Closes whatever Application.Current.MainWindow is, which is the window the show commands
        /// opened most recently.
        /// </summary>
        public ICommand HideWindowCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () => Application.Current.MainWindow.Close(),
                    CanExecuteFunc = () => Application.Current.MainWindow != null
                };
            }
        }

        public ICommand ExitApplicationCommand
        {
            get
            {
                // It has no CanExecuteFunc, so DelegateCommand reports it as always executable.
                return new DelegateCommand { CommandAction = () => Application.Current.Shutdown() };
            }
        }

        public ICommand DisconnectCommand
        {
            get
            {
                // CanExecute is false while Disconnected has no subscribers, which keeps Invoke
                // from being reached on an empty event.
                return new DelegateCommand { CommandAction = () => Disconnected.Invoke(), CanExecuteFunc = () => Disconnected != null };
            }
        }

    }

    /// <summary>
    /// Adapts two delegates to ICommand; both Execute and CanExecute ignore the command parameter.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        public Action CommandAction { get; set; }
        public Func<bool> CanExecuteFunc { get; set; }

        public void Execute(object parameter)
        {
            // It is called without a null check, so every command needs CommandAction set.
            CommandAction();
        }

        public bool CanExecute(object parameter)
        {
            // A missing CanExecuteFunc means the command is always enabled.
            return CanExecuteFunc == null || CanExecuteFunc();
        }

        public event EventHandler CanExecuteChanged
        {
            // Forwarding to CommandManager.RequerySuggested makes WPF re-query CanExecute on its
            // own triggers, such as input or focus changes, not when the fields above change.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
