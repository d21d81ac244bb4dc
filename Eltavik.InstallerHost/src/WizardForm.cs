/*
 * Runs a fixed-size setup wizard window with three flows: fresh install, uninstall, and
 * maintenance of an existing install. Each flow is a numbered sequence of pages tracked in one
 * field. Next and Back change the page number and then call Render, which rebuilds the middle
 * panel for the current flow and page. StartWork marks the form busy, switches to a progress page
 * and runs the SetupEngine call on a thread-pool thread. Progress updates and the final page
 * switch return to the UI thread through BeginInvoke, and any exception is kept and shown on the
 * finishing page.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace Eltavik.InstallerHost {
    /// <summary>
    /// Install is the operation used for a fresh install; the other three are chosen on the
    /// maintenance page or by an uninstall request.
    /// </summary>
    enum SetupOperation { Install, Repair, ReplaceFiles, Uninstall }
    /// <summary>
    /// Page numbers per flow: fresh install uses 0 welcome, 1 destination, 2 tasks, 3 ready, 4
    /// progress and 5 finished. Uninstall uses 10 confirm, 11 progress and 12 finished. Maintenance
    /// uses 20 choice, 23 ready, 21 progress and 22 finished.
    /// </summary>
    sealed class WizardForm : Form {
        /// <summary>
        /// busy is true from StartWork until the completion callback runs on the UI thread. failure
        /// holds the exception thrown by the engine call, or null on success. maintenance is fixed
        /// in the constructor and picks the page set that Render and Advance use.
        /// </summary>
        readonly SetupRequest request; int page; bool busy; Exception failure; readonly bool maintenance; SetupOperation operation;
        /// <summary>
        /// These controls are created once and only re-added to the panel on each Render, so their
        /// state persists across page changes.
        /// </summary>
        readonly Label title = new Label(), subtitle = new Label(); readonly Panel content = new Panel(); readonly Button back = new Button(), next = new Button(), cancel = new Button();
        /// <summary>
        /// destination, desktopShortcut and launch keep the user's choices across pages, and
        /// StartWork and Advance read those choices directly.
        /// </summary>
        readonly TextBox destination = new TextBox(); readonly CheckBox desktopShortcut = new CheckBox(); readonly ProgressBar progress = new ProgressBar(); readonly Label progressText = new Label(); readonly CheckBox launch = new CheckBox();
        /// <summary>
        /// The three choices become mutually exclusive because RenderMaintenanceChoice adds them to
        /// the same content panel.
        /// </summary>
        readonly RadioButton repair = new RadioButton(), replaceFiles = new RadioButton(), uninstall = new RadioButton();
        internal WizardForm(SetupRequest request) {
            // The window title depends only on whether the request is an uninstall; maintenance
            // runs still show the Setup title.
            this.request = request; Text = request.Uninstall ? request.Config.productName + " Uninstall" : request.Config.productName + " Setup";
            // After ClientSize is set, Size holds the matching outer size, and copying it into
            // both limits stops the window from being resized.
            ClientSize = new Size(640, 440); MinimumSize = MaximumSize = Size; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9);
            var header = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Color.White };
            title.SetBounds(28, 16, 560, 30); title.Font = new Font("Segoe UI Semibold", 16); subtitle.SetBounds(30,50,570,24); subtitle.ForeColor=Color.FromArgb(80,87,97); header.Controls.Add(title); header.Controls.Add(subtitle);
            content.Dock = DockStyle.Fill; content.BackColor = Color.FromArgb(248,249,251);
            var footer = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.FromArgb(245,246,248) };
            back.Text = "< Back"; next.Text = "Next >"; cancel.Text = "Cancel"; back.SetBounds(344,15,88,32); next.SetBounds(438,15,88,32); cancel.SetBounds(532,15,88,32);
            // content is added before header and footer so the Fill-docked panel takes only the
            // space left between the top and bottom panels.
            footer.Controls.AddRange(new Control[]{back,next,cancel}); Controls.Add(content); Controls.Add(header); Controls.Add(footer);
            // From the maintenance ready page (23), Back returns to the choice page (20), because
            // 21 and 22 are the progress and finished pages. Elsewhere Back simply steps down one
            // page, and Render controls when the button is visible at all.
            back.Click += delegate { if (page == 23) page=20; else if (page > 0) page--; Render(); };
            next.Click += delegate { Advance(); };
            // Both guards on busy keep the window open while the worker thread runs, whether the
            // user presses Cancel or closes the window another way.
            cancel.Click += delegate { if (!busy) Close(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e){ if(busy) e.Cancel=true; };
            // Defaults come from SetupEngine, so a previously used folder or shortcut setting can
            // be offered again.
            destination.Text=SetupEngine.ResolveInstallDirectory(request); desktopShortcut.Checked=SetupEngine.DesktopShortcutPreference(request);
            // Repair is preselected so the maintenance choice page always has an operation
            // selected.
            repair.Checked=true;
            // An uninstall request starts at page 10. An installed product without the Update flag
            // switches to maintenance at page 20. Anything else leaves page at its default 0 for a
            // fresh install, so updates skip the maintenance choice even when the product is
            // installed.
            if(request.Uninstall) page=10;
            else if(!request.Update && SetupEngine.IsInstalled(request)){ maintenance=true; page=20; }
            Render();
        }
        void Advance() {
            // Next on the confirm page starts removal. Next is disabled on the progress page, so
            // any other click comes from the finished page and closes the form.
            if (request.Uninstall) { if(page==10) StartWork(true); else Close(); return; }
            // The maintenance flow goes 20, then 23, then StartWork, and ends on 22. Page 21 has
            // Next disabled, so no branch is needed for it.
            if(maintenance){
                // The chosen operation is stored here so the ready page can describe it before
                // anything runs. Uninstall wins over Replace files, and Repair is the fallback.
                if(page==20){ operation=uninstall.Checked ? SetupOperation.Uninstall : replaceFiles.Checked ? SetupOperation.ReplaceFiles : SetupOperation.Repair; page=23; Render(); }
                else if(page==23) StartWork(operation);
                else if(page==22){ if(launch.Checked && failure==null && operation!=SetupOperation.Uninstall) { try { System.Diagnostics.Process.Start(System.IO.Path.Combine(destination.Text, request.Config.executable)); } catch { } } Close(); }
                // Returning here keeps maintenance pages out of the fresh-install page arithmetic
                // below.
                return;
            }
            // An empty or blank folder keeps the wizard on the destination page; Next does
            // nothing.
            if (page == 1 && string.IsNullOrWhiteSpace(destination.Text)) return;
            // Pages 0 to 2 advance by one. Page 3 starts the install, and page 4 has no branch
            // because Next is disabled there.
            if (page < 3) { page++; Render(); } else if (page == 3) StartWork(false);
            else if (page == 5) {
                // The launch path is the chosen folder joined with the configured executable. Any
                // failure to start it is ignored, and the wizard still closes.
                if (launch.Checked && failure == null) { try { System.Diagnostics.Process.Start(System.IO.Path.Combine(destination.Text, request.Config.executable)); } catch { } }
                Close();
            }
        }
        void Render() {
            // Back is shown only on the maintenance ready page, or on fresh-install pages 1 to 3.
            // Cancel is disabled while busy, and Next is re-enabled here so progress pages must
            // turn it off again.
            content.Controls.Clear(); back.Visible = maintenance ? page == 23 : !request.Uninstall && page>0 && page<4; cancel.Visible=true; cancel.Enabled=!busy; next.Enabled=true;
            // The uninstall and maintenance flows have their own renderers, so their page numbers
            // never reach the fresh-install chain below.
            if (request.Uninstall) { RenderUninstall(); return; }
            if(maintenance){ RenderMaintenance(); return; }
            if (page == 0) {
                RenderWelcome();
            } else if (page == 1) {
                RenderDestination();
            } else if (page == 2) {
                RenderTasks();
            } else if (page == 3) {
                RenderReady();
            } else if (page == 4) {
                RenderProgress();
            } else {
                // Any fresh-install page above 4, in practice 5, shows the finished page.
                RenderFinished();
            }
        }
        void RenderWelcome() {
            title.Text="Welcome to " + request.Config.productName + " Setup"; subtitle.Text="This wizard will install " + request.Config.productName + " on your computer.";
            var logo=new Label{Text="Eltavik",ForeColor=Color.FromArgb(22,95,190),Font=new Font("Segoe UI",28,FontStyle.Bold),AutoSize=true,Location=new Point(30,56)};
            var body=NewBody("It is recommended that you close other applications before continuing.\r\n\r\nClick Next to continue, or Cancel to exit Setup.",30,130,570,110);
            content.Controls.AddRange(new Control[]{logo,body}); next.Text="Next >";
        }
        void RenderDestination() {
            title.Text="Select Destination Location"; subtitle.Text="Where should "+request.Config.productName+" be installed?";
            var label=NewBody("Setup will install the application into the following folder.",30,38,560,32);
            destination.SetBounds(30,88,470,27); var browse=new Button{Text="Browse..."}; browse.SetBounds(510,86,92,30);
            browse.Click += delegate { using(var dialog=new FolderBrowserDialog()){ dialog.SelectedPath=destination.Text; dialog.Description="Select the installation folder"; if(dialog.ShowDialog(this)==DialogResult.OK) destination.Text=dialog.SelectedPath; } };
            content.Controls.AddRange(new Control[]{label,destination,browse}); next.Text="Next >";
        }
        void RenderTasks() {
            title.Text="Select Additional Tasks"; subtitle.Text="Choose the additional tasks Setup should perform.";
            content.Controls.Add(NewBody("Additional shortcuts:",30,42,560,28));
            desktopShortcut.Text="Create a desktop shortcut"; desktopShortcut.AutoSize=true; desktopShortcut.Location=new Point(48,86); content.Controls.Add(desktopShortcut);
            next.Text="Next >";
        }
        void RenderReady() {
            title.Text="Ready to Install"; subtitle.Text="Setup is ready to begin installing " + request.Config.productName + ".";
            // The summary is built from the current control values, so going Back and changing
            // them updates this text on the next visit.
            content.Controls.Add(NewBody("Destination location:\r\n"+destination.Text+"\r\n\r\nAdditional tasks:\r\n"+(desktopShortcut.Checked ? "Create a desktop shortcut" : "No additional shortcuts"),30,40,570,170));
            next.Text="Install";
        }
        void RenderProgress() {
            title.Text="Installing"; subtitle.Text="Please wait while Setup installs " + request.Config.productName + ".";
            progressText.SetBounds(30,68,570,26); progress.SetBounds(30,105,570,24); progress.Minimum=0; progress.Maximum=100;
            // The progress bar range is 0 to 100, matching the clamp applied in StartWork's
            // progress callback.
            content.Controls.AddRange(new Control[]{progressText,progress}); next.Enabled=false; back.Visible=false;
        }
        void RenderFinished() {
            title.Text=failure==null ? "Completing Setup" : "Setup Could Not Complete"; subtitle.Text=failure==null ? request.Config.productName + " has been installed." : failure.Message;
            var body=NewBody(failure==null ? "Click Finish to exit Setup." : "Review the message above and run Setup again.",30,48,570,60); content.Controls.Add(body);
            // The launch option is checked and shown only after success; after a failure it stays
            // hidden and unchecked, so Finish starts nothing.
            launch.Text="Launch " + request.Config.productName; launch.Checked=failure==null; launch.AutoSize=true; launch.Location=new Point(30,118); launch.Visible=failure==null; content.Controls.Add(launch);
            next.Text="Finish"; cancel.Visible=false; back.Visible=false;
        }
        void RenderUninstall() {
            if(page==10){ title.Text="Uninstall "+request.Config.productName; subtitle.Text="Remove the application from this computer."; content.Controls.Add(NewBody("Setup will remove "+request.Config.productName+" and its shortcuts.\r\n\r\nClick Uninstall to continue.",30,48,570,100)); next.Text="Uninstall"; return; }
            // Next and Cancel are disabled here, and the completion callback's Render replaces
            // this page with the finished text.
            if(page==11){ title.Text="Uninstalling"; subtitle.Text="Please wait while the application is removed."; progressText.SetBounds(30,68,570,26); progress.SetBounds(30,105,570,24); content.Controls.AddRange(new Control[]{progressText,progress}); next.Enabled=false; cancel.Enabled=false; return; }
            // Any uninstall page other than 10 and 11 shows the result, so the failure message
            // replaces the subtitle when an exception was caught.
            title.Text=failure==null ? "Uninstallation Complete" : "Uninstallation Failed"; subtitle.Text=failure==null ? request.Config.productName + " was removed." : failure.Message; content.Controls.Add(NewBody("Click Finish to close this wizard.",30,48,570,60)); next.Text="Finish"; cancel.Visible=false;
        }
        void RenderMaintenance() {
            // Pages are tested in flow order (20, 23, 21), and every other value, in practice 22,
            // shows the finished page.
            if(page==20) RenderMaintenanceChoice(); else if(page==23) RenderMaintenanceReady(); else if(page==21) RenderMaintenanceProgress(); else RenderMaintenanceFinished();
        }
        void RenderMaintenanceChoice() {
            // When SetupEngine reports no installed version string, a generic prompt is shown
            // instead.
            title.Text="Maintain "+request.Config.productName; string installedVersion=SetupEngine.InstalledVersion(request); subtitle.Text=string.IsNullOrWhiteSpace(installedVersion) ? "Choose the maintenance operation to perform." : "Version " + installedVersion + " is already installed.";
            ConfigureChoice(repair,"Repair",34); ConfigureChoice(replaceFiles,"Replace files",112); ConfigureChoice(uninstall,"Uninstall",190);
            content.Controls.AddRange(new Control[]{repair,NewBody("Check the installed application and restore only missing or changed packaged files.",54,62,540,38),replaceFiles,NewBody("Overwrite all packaged application files. Saved settings and user data are kept.",54,140,540,38),uninstall,NewBody("Remove the application and its shortcuts from this computer.",54,218,540,38)});
            next.Text="Next >";
        }
        static void ConfigureChoice(RadioButton button,string text,int y){ button.Text=text; button.Font=new Font("Segoe UI Semibold",10); button.AutoSize=true; button.Location=new Point(30,y); }
        void RenderMaintenanceReady() {
            string name=OperationName(operation); title.Text="Ready to "+name; subtitle.Text="Setup is ready to maintain "+request.Config.productName+".";
            string details=operation==SetupOperation.Repair ? "Setup will verify the installed files and restore files that are missing or changed." : operation==SetupOperation.ReplaceFiles ? "Setup will replace all packaged application files while keeping saved settings and user data." : "Setup will remove the application and its shortcuts from this computer.";
            content.Controls.Add(NewBody("Selected operation: "+name+"\r\n\r\n"+details,30,44,570,130)); next.Text=name;
        }
        void RenderMaintenanceProgress() {
            string name=OperationName(operation); title.Text=name+" in progress"; subtitle.Text="Please wait while Setup maintains "+request.Config.productName+ "."; progressText.SetBounds(30,68,570,26); progress.SetBounds(30,105,570,24); progress.Minimum=0; progress.Maximum=100; content.Controls.AddRange(new Control[]{progressText,progress}); next.Enabled=false; back.Visible=false; cancel.Enabled=false;
        }
        void RenderMaintenanceFinished() {
            string name=OperationName(operation); title.Text=failure==null ? (name + " complete") : (name + " failed"); subtitle.Text=failure==null ? request.Config.productName+ " maintenance completed successfully." : failure.Message; content.Controls.Add(NewBody(failure==null ? "Click Finish to close Setup." : "Review the message above and run Setup again.",30,48,570,60));
            // After an uninstall there is nothing to start, so the launch option stays hidden and
            // unchecked even on success.
            launch.Text="Launch " + request.Config.productName; launch.Checked=failure==null && operation!=SetupOperation.Uninstall; launch.AutoSize=true; launch.Location=new Point(30,118); launch.Visible=failure==null && operation!=SetupOperation.Uninstall; content.Controls.Add(launch);
            next.Text="Finish"; cancel.Visible=false; back.Visible=false;
        }
        /// <summary>
        /// Install is the fallback name for the value not matched explicitly.
        /// </summary>
        static string OperationName(SetupOperation value){ return value==SetupOperation.Repair ? "Repair" : value==SetupOperation.ReplaceFiles ? "Replace files" : value==SetupOperation.Uninstall ? "Uninstall" : "Install"; }
        void StartWork(bool uninstall) { StartWork(uninstall ? SetupOperation.Uninstall : SetupOperation.Install); }
        void StartWork(SetupOperation selectedOperation) {
            // The page is set and rendered before the work is queued, so the progress page shows
            // before the first report arrives. For example, a maintenance Repair goes to 21 and a
            // plain uninstall goes to 11.
            busy=true; operation=selectedOperation; page=maintenance ? 21 : selectedOperation == SetupOperation.Uninstall ? 11 : 4; Render();
            ThreadPool.QueueUserWorkItem(delegate {
                // report clamps values into the bar's range (120 shows as 100, -5 as 0) and posts
                // each update to the UI thread. Only Uninstall and Repair have their own engine
                // calls; Install and Replace files both go to SetupEngine.Install.
                try { Action<int,string> report=delegate(int value,string message){ BeginInvoke(new Action(delegate{ progress.Value=Math.Max(0,Math.Min(100,value)); progressText.Text=message; })); }; if(selectedOperation == SetupOperation.Uninstall) SetupEngine.Uninstall(request,report); else if(selectedOperation == SetupOperation.Repair) SetupEngine.Repair(request,destination.Text,desktopShortcut.Checked,report); else SetupEngine.Install(request,destination.Text,desktopShortcut.Checked,report); }
                catch(Exception exception) { failure=exception; Environment.ExitCode=1; }
                // Posted to the UI thread after the try/catch, so it runs after success or failure
                // alike. It clears busy and shows the flow's finished page: 22, 12 or 5.
                BeginInvoke(new Action(delegate { busy=false; page=maintenance ? 22 : selectedOperation == SetupOperation.Uninstall ? 12 : 5; Render(); }));
            });
        }
        /// <summary>
        /// All page text goes through this helper so body labels share one colour and an explicit
        /// size.
        /// </summary>
        static Label NewBody(string text,int x,int y,int width,int height) { return new Label{Text=text,Location=new Point(x,y),Size=new Size(width,height),ForeColor=Color.FromArgb(38,42,48)}; }
    }
}
