/*
 * Signs a provider's customer in: Enter in the password box and the button share one handler,
 * which calls the panel API, saves the returned token and mode, keeps the channels on the shared
 * studio and opens the channel page. A two-factor demand reveals the code box for the next
 * attempt.
 */
using Microsoft.UI.Xaml;
using TvBroadcaster.App.Services;
using TvBroadcaster.Core.Panel;
using Windows.System;

namespace TvBroadcaster.App.Pages;

public sealed partial class WelcomePage : Microsoft.UI.Xaml.Controls.Page
{
    public WelcomePage()
    {
        InitializeComponent();
        WhatsAppLink.NavigateUri = Support.WhatsAppUri;
    }

    private void OnPasswordKey(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Enter takes the same path as clicking Sign in.
        if (e.Key == VirtualKey.Enter) OnSignIn(sender, e);
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        // Enter in the password box while a sign-in is pending starts no second one.
        if (!SignInButton.IsEnabled) return;
        var s = Studio.Current;
        ErrorText.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(LoginBox.Text) || string.IsNullOrEmpty(PasswordBox.Password)) return;

        // Disabling the button across the await stops a second click starting a parallel login.
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Signing in…";
        try
        {
            // The code is sent only once its box is shown; before that, null goes.
            var (token, channels) = await s.Api.LoginAsync(LoginBox.Text.Trim(), PasswordBox.Password,
                CodeBox.Visibility == Visibility.Visible ? CodeBox.Text : null);

            s.Settings.Token = token;
            s.Settings.Mode = "meltarel";
            s.Settings.Save();
            s.SignedInChannels = channels;
            Frame.Navigate(typeof(ChannelsPage));
        }
        catch (PanelException ex) when (ex.TwoFactorRequired)
        {
            // The panel's message says why the code box appeared, or that the code was wrong.
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            CodeBox.Visibility = Visibility.Visible;
            CodeBox.Focus(FocusState.Programmatic);
        }
        catch (Exception ex)
        {
            // Only panel errors show their own message; anything else gets a fixed connection
            // hint.
            ErrorText.Text = ex is PanelException ? ex.Message
                : "Couldn't reach the server. Check your internet connection.";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on every outcome, including the two-factor prompt, so the button is always
            // restored.
            SignInButton.IsEnabled = true;
            SignInButton.Content = "Sign in";
        }
    }

    private void OnUseOwnKey(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(StreamKeyPage));
}
