/*
 * Windows Forms window that checks for updates when first shown. When an update is needed, or when
 * Reparar is clicked, it installs or repairs the client. On success it enables Jogar, which starts
 * otclient.exe from the active game folder and closes the window. In preview mode only the status
 * text is set and no service or handlers exist; OnPaint then draws each control into the form by
 * hand. One cancellation source, cancelled on close, feeds every update run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuataLin;

/// <summary>The launcher window; in preview it has no service, no network and no file access.</summary>
internal sealed class LauncherForm : Form
{
  /// <summary>
  /// Null only in preview; the handlers that dereference it with the null-forgiving operator are
  /// attached only when it is set, and OnPaint uses its nullness to detect preview.
  /// </summary>
  private readonly UpdateService? updateService;
  private readonly CancellationTokenSource cancellation = new();
  private readonly Label statusLabel = new() { Location = new Point(12, 12), Size = new Size(396, 40) };
  private readonly ProgressBar progressBar = new() { Location = new Point(12, 58), Size = new Size(396, 20) };
  private readonly Button repairButton = new() { Text = "Reparar", Location = new Point(226, 92), Size = new Size(88, 30) };
  private readonly Button playButton = new() { Text = "Jogar", Location = new Point(320, 92), Size = new Size(88, 30), Enabled = false };

  internal LauncherForm(bool preview)
  {
    Text = "QuataLin";
    ClientSize = new Size(420, 134);
    FormBorderStyle = FormBorderStyle.FixedSingle;
    MaximizeBox = false;
    Controls.AddRange(new Control[] { statusLabel, progressBar, repairButton, playButton });
    if (preview)
    {
      statusLabel.Text = "Pre-visualizacao do QuataLin.";
      return;
    }

    updateService = new UpdateService(null);
    // Shown fires on first display only; these async lambdas run unobserved, so UpdateAsync has to
    // catch its own exceptions.
    Shown += async (_, _) => await UpdateAsync(false);
    repairButton.Click += async (_, _) => await UpdateAsync(true);
    playButton.Click += (_, _) => Play();
    FormClosed += (_, _) =>
    {
      // Cancelling before disposing stops an in-flight check or download before the service's
      // HttpClient goes away.
      cancellation.Cancel();
      updateService.Dispose();
    };
  }

  private async Task UpdateAsync(bool repair)
  {
    SetBusy(true, "Verificando atualizacoes...");
    try
    {
      var check = await updateService!.CheckAsync(cancellation.Token, allowBootstrapUpdate: true);
      // Repair rebuilds even when everything matches; InstallOrRepairAsync then copies matching
      // files instead of downloading them.
      if (repair || check.UpdateRequired)
      {
        statusLabel.Text = "Atualizando o cliente...";
        await updateService.InstallOrRepairAsync(check.Manifest, check.ManifestSha256, cancellation.Token);
      }

      // SetBusy always disables Jogar, so it is turned back on here only after a successful run.
      SetBusy(false, "Cliente pronto: versao " + check.Manifest.Version);
      playButton.Enabled = true;
    }
    catch (BootstrapUpdateStartedException)
    {
      // The bootstrap update path ends the launcher window instead of being reported as a failure.
      Close();
    }
    catch (Exception exception)
    {
      LauncherLog.Write("Launcher update failed.", exception);
      SetBusy(false, "Falha ao atualizar: " + exception.Message);
    }
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    base.OnPaint(e);
    if (updateService != null)
      return;
    // Mono's DrawToBitmap paints the form alone: the preview paints its controls into it.
    foreach (Control control in Controls)
    {
      using var image = new Bitmap(control.Width, control.Height);
      control.DrawToBitmap(image, new Rectangle(Point.Empty, control.Size));
      e.Graphics.DrawImage(image, control.Location);
    }
  }

  private void SetBusy(bool busy, string status)
  {
    statusLabel.Text = status;
    progressBar.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
    repairButton.Enabled = !busy;
    playButton.Enabled = false;
  }

  private void Play()
  {
    try
    {
      var gameDirectory = updateService!.GameDirectory;
      // The executable is started directly with the game folder as working directory; the returned
      // handle is disposed at once because the window closes next.
      using var client = Process.Start(new ProcessStartInfo(Path.Combine(gameDirectory, "otclient.exe"))
      {
        WorkingDirectory = gameDirectory,
        UseShellExecute = false,
      });
      Close();
    }
    catch (Exception exception)
    {
      LauncherLog.Write("Game start failed.", exception);
      statusLabel.Text = "Nao foi possivel iniciar o jogo: " + exception.Message;
    }
  }
}
