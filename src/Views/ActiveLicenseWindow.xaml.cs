/*
 * Collects an email and a code, passes them to the owner's callback, and shows whatever the
 * callback reports back; the mode decides the labels and what the button does.
 */
using System;
using System.Windows;
using RenleRo.Models;

namespace RenleRo.Views;

/// <summary>
/// UsingAccessCode is the starting mode, and ChangeMode makes no layout changes for it.
/// </summary>
public enum ActiveMode
{
    UsingAccessCode,
    UsingPaymentCode,
    ActiveSuccess,
}

// ライセンス有効化ダイアログ。入力をメイン画面のコールバックに渡し、結果はコールバックから ShowError / ChangeMode で受け取る
public partial class ActiveLicenseWindow : Window
{
    private readonly EventHandler<PaymentCodeRequestModel> activationCallback;
    private ActiveMode mode = ActiveMode.UsingAccessCode;

    public ActiveLicenseWindow(EventHandler<PaymentCodeRequestModel> activationCallback)
    {
        InitializeComponent();
        this.activationCallback = activationCallback;
    }

    /// <summary>
    /// A null message shows the default failure text.
    /// </summary>
    public void ShowError(string? message)
    {
        ErrorText.Text = message ?? "ライセンスを有効化できませんでした。";
    }

    /// <summary>
    /// Always clears the error; UsingPaymentCode also empties the code box, and ActiveSuccess locks
    /// both inputs and turns the button into a close button.
    /// </summary>
    public void ChangeMode(ActiveMode nextMode)
    {
        mode = nextMode;
        ErrorText.Text = "";
        switch (nextMode)
        {
            case ActiveMode.UsingPaymentCode:
                GuideText.Text = "お支払いコードを入力してください";
                CodeLabel.Text = "お支払いコード";
                CodeInput.Text = "";
                break;
            case ActiveMode.ActiveSuccess:
                GuideText.Text = "ライセンスが有効になりました";
                EmailInput.IsEnabled = false;
                CodeInput.IsEnabled = false;
                ActionButton.Content = "閉じる";
                break;
        }
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        // After success the button only closes the dialog.
        if (mode == ActiveMode.ActiveSuccess)
        {
            Close();
            return;
        }
        ErrorText.Text = "";
        // The callback runs synchronously with the trimmed inputs and this window as sender, so it
        // can call ShowError or ChangeMode directly.
        activationCallback(this, new PaymentCodeRequestModel { code = CodeInput.Text.Trim(), email = EmailInput.Text.Trim() });
    }
}
