/*
 * Runs one silent configuration pass. It checks for administrator rights, finds the RustDesk
 * client or installs it from a hash-checked asset, and makes sure the client's Windows service
 * exists and starts automatically. It then compares the service and per-user configs with the
 * required settings. If only user configs differ and the service is healthy, it rewrites them and
 * leaves the service alone. Otherwise it probes for a live session, backs up every config and
 * stops the service, then writes and verifies; after the stop succeeds, a failed write, verify or
 * start goes through RollBack. Each success path ends in Finish, which checks server registration,
 * fetches the Support ID and records state in the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace ELTEVEX.RemoteSupport;

/// <summary>
/// Silent-install orchestration.
///
/// Only a full service stop/start drops service-hosted sessions. The restart is
/// therefore the only disruptive step and is guarded.
/// </summary>
internal sealed class Configurator
{
    /// <summary>
    /// Used both as the target of the advisory TCP checks in Finish and as the ID and relay server
    /// shown in the closing summary.
    /// </summary>
    private const string ServerHost = ProductInfo.IdServer;
    /// <summary>
    /// Only the first six characters of this value reach the closing summary; an empty value would
    /// print keyless mode instead.
    /// </summary>
    private const string ServerKey = ProductInfo.PublicKey;

    private readonly ConfigureOptions _options;
    /// <summary>
    /// Stays null until a write path begins. It is created fresh either for the user-only path or
    /// just before the stop, so RollBack and Finish treat null as nothing backed up.
    /// </summary>
    private Backup? _backup;

    public Configurator(ConfigureOptions options) => _options = options;

    /// <summary>
    /// Returns the exit code of the first step that fails. The bracketed numbers in the log lines
    /// follow the step sections below, so a log can be traced back to the exact branch taken.
    /// </summary>
    public ExitCode Run()
    {
        Log.Info($"[1] Running as: {Elevation.CurrentUserName()}  Administrator: {Elevation.IsAdministrator()}");
        // Checked before anything else because every later step controls a Windows service or
        // writes under HKEY_LOCAL_MACHINE.
        if (!Elevation.IsAdministrator())
        {
            Log.Error("Administrator rights are required.");
            return ExitCode.NotAdministrator;
        }

        Log.Info($"    Options: force={_options.Force} unattended={_options.Unattended} noInstallClient={_options.NoInstallClient} " +
                 $"noServiceInstall={_options.NoServiceInstall} allowClientReplace={_options.AllowClientReplace} " +
                 $"fromInstaller={_options.FromInstaller} assetsDir={_options.AssetsDirectory ?? "(default)"}");

        // ---- 2. RustDesk client --------------------------------------------------
        string? rustDeskExe = RustDeskLocator.FindExecutable();
        bool justInstalled = false;
        // A null path means no client was found. InstallRustDeskClient locates the executable
        // again after its installer exits.
        if (rustDeskExe == null)
        {
            Log.Warn("[2] RustDesk client: NOT INSTALLED");
            var install = InstallRustDeskClient(out rustDeskExe);
            // Success is only returned together with a located executable; the null test also
            // narrows rustDeskExe for the code below.
            if (install != ExitCode.Success || rustDeskExe == null)
            {
                return install;
            }
            // Selects the longer 150-second wait in step 3, because the freshly run installer may
            // still be registering its service.
            justInstalled = true;
        }

        string version = RustDeskLocator.GetFileVersion(rustDeskExe);
        Log.Info($"[2] RustDesk client: {rustDeskExe}");
        Log.Info($"    RustDesk version: {version} (tested baseline 1.4.9)");
        if (!version.StartsWith(ProductInfo.BaselineRustDeskVersion, StringComparison.Ordinal))
        {
            Log.Warn("    Version differs from the tested baseline. Behaviour is not validated for this version.");
        }

        // ---- 3. Service ----------------------------------------------------------
        string? serviceName = RustDeskLocator.FindServiceName(rustDeskExe);
        // Final form is decided by RustDeskLocator; the out value it also reports is discarded
        // here.
        bool serviceFinal = serviceName != null &&
                            RustDeskLocator.IsServiceFinalForm(serviceName, out _);
        // Three cases follow. No final service after a fresh install waits 150 s. A non-final
        // sibling service waits 45 s. No service at all on an existing client goes straight to the
        // install attempt below.
        if (!serviceFinal && justInstalled)
        {
            // RustDesk's own installer registers the service at the end of a different task
            // and can take a minute or more; polling first avoids a redundant install attempt.
            Log.Info("[3] Waiting for the RustDesk installer to finish registering its service...");
            serviceName = RustDeskService.WaitForService(rustDeskExe, TimeSpan.FromSeconds(150));
            // WaitForService yields null when no usable service appeared in time, and that null
            // keeps the run on the install path.
            serviceFinal = serviceName != null;
        }
        else if (!serviceFinal && serviceName != null)
        {
            // A sibling service exists but rustdesk.exe is not registered yet. Give the
            // installer a short window to finish before concluding it is missing.
            Log.Warn($"[3] RustDesk service '{serviceName}' exists but is not in its final form; waiting briefly in case an install is still in progress...");
            serviceName = RustDeskService.WaitForService(rustDeskExe, TimeSpan.FromSeconds(45));
            serviceFinal = serviceName != null;
        }
        if (!serviceFinal)
        {
            Log.Warn("[3] RustDesk Windows service: NOT REGISTERED in its final form (rustdesk.exe exists without a usable service)");
            // With --no-service-install the run stops here, before any config is read or written.
            if (_options.NoServiceInstall)
            {
                Log.Error("    --no-service-install specified; cannot continue without the service.");
                return ExitCode.ServiceInstallFailure;
            }

            // A null result means rustdesk.exe did not register a usable service.
            serviceName = RustDeskService.InstallService(rustDeskExe);
            if (serviceName == null)
            {
                // The supported repair is the approved RustDesk installer, so attempt it
                // when permitted.
                bool isApproved = version.StartsWith(ProductInfo.BaselineRustDeskVersion, StringComparison.Ordinal);
                // Repair runs only for a baseline version, or for any version when client
                // replacement was allowed. Otherwise control drops to the error below with the
                // uninstall guidance.
                if (isApproved || _options.AllowClientReplace)
                {
                    Log.Warn($"    --install-service did not register a service. Repairing with the approved RustDesk 1.4.9 installer{(isApproved ? "" : " (client replacement explicitly allowed)")}...");
                    // The repair goes through the same gates as a first install, so
                    // --no-install-client or a hash mismatch also blocks it.
                    var reInstall = InstallRustDeskClient(out string? repaired);
                    if (reInstall != ExitCode.Success || repaired == null)
                    {
                        Log.Error("    The approved installer could not be run (see above). Service installation failed.");
                        return ExitCode.ServiceInstallFailure;
                    }
                    // The newly located executable is used from here on, including by the service
                    // wait and by Finish.
                    rustDeskExe = repaired;
                    serviceName = RustDeskService.WaitForService(rustDeskExe, TimeSpan.FromSeconds(150));
                }

                if (serviceName == null)
                {
                    Log.Error($"    Service installation failed. RustDesk {version} is present at {rustDeskExe} without a usable service, and 'rustdesk.exe --install-service' did not create one.");
                    // The guidance depends on why repair was skipped: a non-baseline client
                    // without permission gets the two ways forward, otherwise the operator is
                    // pointed at the installer's own log.
                    if (!isApproved && !_options.AllowClientReplace)
                    {
                        Log.Error("    This RustDesk is not the approved 1.4.9 build, so it was NOT replaced automatically.");
                        Log.Error("    Options: (a) uninstall this RustDesk (Settings > Apps) and re-run - the approved version will be installed; or");
                        Log.Error("             (b) re-run with --allow-client-replace (installer: /ALLOWCLIENTREPLACE=1) to replace it with the approved version.");
                    }
                    else
                    {
                        Log.Error("    Remediation: run the RustDesk installer interactively on this PC and check its own log, then re-run this configuration.");
                    }
                    return ExitCode.ServiceInstallFailure;
                }
            }
        }

        // Narrows serviceName to non-null for the rest of Run.
        if (serviceName == null)
        {
            return ExitCode.ServiceInstallFailure;
        }

        var svcFacts = RustDeskService.Describe(serviceName);
        Log.Info($"[3] RustDesk Windows service: {serviceName}");
        if (svcFacts != null)
        {
            Log.Info($"    Display name: {svcFacts.DisplayName}");
            Log.Info($"    State: {svcFacts.Status}   Start type: {svcFacts.StartType}");
            Log.Info($"    ImagePath: {svcFacts.ImagePath ?? "(unknown)"}");
        }
        // A mismatch only warns: configuration continues against the executable found here.
        if (!RustDeskLocator.ImagePathMatches(serviceName, rustDeskExe))
        {
            Log.Warn("    Service ImagePath does not resolve to the detected rustdesk.exe. Continuing, but check for a second RustDesk install.");
        }

        // Failing to set Automatic start aborts before any configuration file is touched.
        if (!RustDeskService.EnsureAutomaticStart(serviceName))
        {
            Log.Error("    Could not set the service to Automatic start. Remote support would not survive a reboot.");
            return ExitCode.ServiceStartOrRestartFailure;
        }

        // ---- 4. Service configuration file --------------------------------------
        // Our invariants live in the service config; user configs are advisory. The
        // service config is written only while the service is stopped.
        string serviceConfig = RustDeskLocator.ServiceConfigPath;
        Log.Info($"[4] Service configuration: {serviceConfig}");
        // Starting the service lets RustDesk create its own file. If the file is still missing
        // after 25 s, Apply creates it later and ApplyAll marks it as created in the backup.
        if (!File.Exists(serviceConfig))
        {
            Log.Info("    Service configuration does not exist yet. Starting the service once so RustDesk creates it (non-disruptive).");
            if (RustDeskService.Start(serviceName))
            {
                if (!RustDeskService.WaitForFile(serviceConfig, TimeSpan.FromSeconds(25)))
                {
                    Log.Warn("    RustDesk did not create the file; it will be created by this tool.");
                }
            }
            else
            {
                Log.Warn("    Service did not start on the initial run; the file will be created by this tool.");
            }
        }

        var userConfigs = RustDeskLocator.FindUserConfigs();
        foreach (var u in userConfigs)
        {
            Log.Info($"    User configuration: {u}");
        }
        // Zero user configs is a normal state; the later checks treat an empty list as all
        // correct.
        if (userConfigs.Count == 0)
        {
            Log.Info("    No per-user RustDesk configuration exists yet (the service configuration alone serves inbound support).");
        }

        // Logged before any change, so the log always shows the starting values even when a later
        // step rolls back.
        LogCurrentSettings(serviceConfig, userConfigs);

        // ---- 5. Decision ---------------------------------------------------------
        bool serviceOk = File.Exists(serviceConfig) && RustDeskConfigFile.Verify(serviceConfig).Ok;
        // TrueForAll on an empty list yields true, so a machine without user configs never takes
        // the user-only path.
        bool usersOk = userConfigs.TrueForAll(u => RustDeskConfigFile.Verify(u).Ok);
        bool serviceRunning = RustDeskService.IsRunning(serviceName);

        // All three conditions true means nothing is written or restarted, and no backup is made.
        if (serviceOk && usersOk && serviceRunning)
        {
            // Already correct and healthy: restart nothing, disrupt nothing.
            Log.Info("[5] Configuration already correct and the service is running. No restart required.");
            return Finish(rustDeskExe, serviceName, serviceConfig, userConfigs, serviceRestarted: false);
        }

        Log.Info($"[5] Changes required: service config ok={serviceOk}, user configs ok={usersOk}, service running={serviceRunning}");

        // Reached when some user config differs. Example: service ok and running but one user file
        // drifted leads here. Service ok but stopped instead falls through to the full path, whose
        // start step brings the service up.
        if (serviceOk && serviceRunning)
        {
            // Only user configs need updating and the service is already running the
            // right configuration. No restart needed, no disruption.
            Log.Info("    Only per-user configuration needs updating; the service is not restarted.");
            // The backup holds only user configs because the service config is not touched on this
            // path.
            _backup = new Backup();
            foreach (var u in userConfigs)
            {
                _backup.Add(u);
            }
            try
            {
                foreach (var u in userConfigs)
                {
                    // User configs are only updated, never created; only the service config at
                    // ApplyAll may be created.
                    RustDeskConfigFile.Apply(u, createIfMissing: false, out bool ch);
                    Log.Info($"    User config {(ch ? "updated" : "unchanged")}: {u}");
                }
            }
            catch (Exception ex)
            {
                Log.Exception("    User configuration write failed", ex);
                // Restored directly rather than through RollBack, because the service was never
                // stopped and must not be restarted here.
                _backup.RestoreAll();
                _backup.WriteManifest("ROLLED BACK: user configuration write failed");
                return ExitCode.ConfigurationFailure;
            }
            // The result is ignored: the service config already verified, and user drift is only
            // advisory.
            VerifyAll(serviceConfig, userConfigs);
            _backup.WriteManifest("user configuration applied (service untouched)");
            return Finish(rustDeskExe, serviceName, serviceConfig, userConfigs, serviceRestarted: false);
        }

        // ---- 6. Disruption guard (service stop required) ------------------------
        var probe = SessionProbe.Probe();
        Log.Info($"[6] Session probe: {probe.Detail}");
        // If the service is already stopped, stopping it again cannot end a session, so even a
        // likely session does not need --force.
        if (probe.LikelyActive && !serviceRunning)
        {
            Log.Warn("    Session-like connections exist but the RustDesk service is not running; nothing this tool does can end a service-hosted session. Continuing.");
        }
        else if (probe.LikelyActive)
        {
            Log.Warn("    A possible active remote-support session was detected on this PC.");
            Log.Warn("    Applying the service configuration requires a RustDesk service restart, which would end that session.");
            if (!_options.Force)
            {
                Log.Error("    REFUSED. No configuration was changed.");
                Log.Error("    Re-run with --force only from a session you can afford to lose (local console, or a second independent access path).");
                return ExitCode.ActiveRemoteSessionRefusal;
            }
            Log.Warn("    --force specified: continuing. The current session WILL drop during the restart.");
        }
        else if (probe.ProbeFailed)
        {
            Log.Warn("    Session probe could not run; proceeding on the assumption that no session is active.");
        }

        // ---- 7. Backup -----------------------------------------------------------
        _backup = new Backup();
        _backup.Add(serviceConfig);
        foreach (var u in userConfigs)
        {
            _backup.Add(u);
        }
        Log.Info($"[7] Backup set: {_backup.Root} ({_backup.Count} file(s))");

        // ---- 8. Stop -------------------------------------------------------------
        // RustDesk rewrites its configuration from memory while running, so writing
        // while it runs is lost. So: stop, write, verify, start.
        Log.Info("[8] Stopping the RustDesk service before writing (RustDesk rewrites its configuration from memory while running).");
        // A failed stop aborts before any write, so there is nothing to roll back; only the
        // manifest records the abort.
        if (!RustDeskService.Stop(serviceName, out bool stoppedThisRun))
        {
            Log.Error("    Service did not stop. No configuration was changed.");
            _backup.WriteManifest("aborted before write: service did not stop");
            return ExitCode.ServiceStartOrRestartFailure;
        }
        Log.Info($"    Service stopped (was running: {stoppedThisRun}).");

        // ---- 9. Write ------------------------------------------------------------
        Log.Info("[9] Applying ELTEVEX configuration...");
        try
        {
            // Any exception from Apply is caught here and turned into a rollback with the service
            // still stopped.
            ApplyAll(serviceConfig, userConfigs);
        }
        catch (Exception ex)
        {
            Log.Exception("    Write failed", ex);
            return RollBack(serviceName, "write failed", ExitCode.ConfigurationFailure);
        }

        // ---- 10. Verify ----------------------------------------------------------
        Log.Info("[10] Verifying (service stopped)...");
        // Only the service config decides this check; user drift is logged but never causes a
        // rollback.
        if (!VerifyAll(serviceConfig, userConfigs))
        {
            return RollBack(serviceName, "verification failed while stopped", ExitCode.VerificationFailure);
        }

        // ---- 11. Start -----------------------------------------------------------
        Log.Info("[11] Starting the RustDesk service...");
        if (!RustDeskService.Start(serviceName))
        {
            Log.Error("     Service did not start with the new configuration.");
            return RollBack(serviceName, "service would not start after write", ExitCode.ServiceStartOrRestartFailure);
        }

        // ---- 12. Re-verify once the service is up (persistence check) -----------
        Log.Info("[12] Re-verifying after restart (persistence)...");
        // The wait gives the running service time to rewrite its config from memory, so drift
        // shows up before the check.
        Thread.Sleep(TimeSpan.FromSeconds(8));
        if (!VerifyAll(serviceConfig, userConfigs))
        {
            Log.Warn("     Drift after restart - one controlled re-apply (stop, write, start)...");
            // At most one re-apply is tried. reapplied stays false if the stop fails, Apply throws
            // or the start fails, and any of these leads to rollback.
            bool reapplied = false;
            try
            {
                if (RustDeskService.Stop(serviceName, out _))
                {
                    ApplyAll(serviceConfig, userConfigs);
                    reapplied = RustDeskService.Start(serviceName);
                }
            }
            catch (Exception ex)
            {
                Log.Exception("     Re-apply failed", ex);
            }
            Thread.Sleep(TimeSpan.FromSeconds(8));
            if (!reapplied || !VerifyAll(serviceConfig, userConfigs))
            {
                Log.Error("     Configuration does not persist across a service restart.");
                return RollBack(serviceName, "configuration did not persist", ExitCode.VerificationFailure);
            }
        }
        // A second, shorter wait catches a rewrite that lands after the first check. Only the
        // service config is checked this time.
        Thread.Sleep(TimeSpan.FromSeconds(4));
        if (!RustDeskConfigFile.Verify(serviceConfig).Ok)
        {
            Log.Error("     Service configuration changed again shortly after restart.");
            return RollBack(serviceName, "late drift", ExitCode.VerificationFailure);
        }
        Log.Info("     Persistence check: PASSED");
        _backup.WriteManifest("applied and verified");

        return Finish(rustDeskExe, serviceName, serviceConfig, userConfigs, serviceRestarted: true);
    }

    // ---- pieces --------------------------------------------------------------

    private ExitCode InstallRustDeskClient(out string? exe)
    {
        exe = null;
        if (_options.NoInstallClient)
        {
            Log.Error("    RustDesk installation was not permitted (--no-install-client).");
            return ExitCode.RustDeskNotInstalled;
        }

        string? asset = AssetVerifier.FindAsset(_options.AssetsDirectory);
        if (asset == null)
        {
            Log.Error($"    Approved installer asset '{ProductInfo.RustDeskAssetFileName}' not found.");
            return ExitCode.RustDeskAssetMissing;
        }

        string? expected = AssetVerifier.ApprovedSha256();
        // An ill-formed embedded hash stops the install before the asset is even hashed.
        if (!AssetVerifier.LooksLikeSha256(expected))
        {
            Log.Error("    No approved SHA-256 is embedded in this build (it must be produced by BUILD.ps1). The installer will NOT be executed.");
            return ExitCode.RustDeskAssetHashFailure;
        }

        string actual;
        try
        {
            actual = AssetVerifier.ComputeSha256(asset);
        }
        catch (Exception ex)
        {
            Log.Exception("    Could not hash the asset", ex);
            return ExitCode.RustDeskAssetHashFailure;
        }

        Log.Info($"    Asset: {asset}");
        Log.Info($"    SHA-256 expected: {expected}");
        Log.Info($"    SHA-256 actual:   {actual}");
        // Case-insensitive, so the same hex digest in upper or lower case still matches.
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            Log.Error("    SHA-256 MISMATCH. The installer asset was NOT executed.");
            return ExitCode.RustDeskAssetHashFailure;
        }

        Log.Info("    Hash verified. Running the RustDesk installer silently (this can take a minute or two)...");
        // A timed-out installer is only logged; the presence poll below decides the outcome.
        var result = ProcessRunner.Run(asset, "--silent-install", TimeSpan.FromMinutes(5),
            Path.GetDirectoryName(asset));
        Log.Info($"    Installer exit {result.ExitCode}{(result.TimedOut ? " (timed out)" : "")}: {ProcessRunner.Truncate(result.Output, 300)}");

        // Polls every 2 s for up to 90 s, about 45 lookups, because the client can appear some
        // time after the installer process exits.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(90);
        while (DateTime.UtcNow < deadline)
        {
            exe = RustDeskLocator.FindExecutable();
            if (exe != null)
            {
                Log.Info($"    RustDesk present: {exe} (version {RustDeskLocator.GetFileVersion(exe)})");
                // This registry marker is written only when this tool ran the installer and the
                // client then appeared.
                MachineState.Write(ProductInfo.RegRustDeskInstalledByEltevex, "1");
                Log.Info("    Recorded that ELTEVEX Remote Support installed RustDesk (uninstall will remove it).");
                return ExitCode.Success;
            }
            Thread.Sleep(2000);
        }
        Log.Error("    RustDesk did not appear after the installer ran.");
        return ExitCode.RustDeskInstallFailure;
    }

    /// <summary>
    /// Exceptions from Apply propagate to the caller, which handles rollback. Apply returns true
    /// when it created the file, and svcChanged tells an update from no change.
    /// </summary>
    private void ApplyAll(string serviceConfig, List<string> userConfigs)
    {
        bool svcCreated = RustDeskConfigFile.Apply(serviceConfig, createIfMissing: true, out bool svcChanged);
        if (svcCreated)
        {
            // Recorded only when a backup exists; on a restore, the backup then knows this file
            // did not exist before.
            _backup?.MarkCreated(serviceConfig);
        }
        Log.Info($"    Service config: {(svcCreated ? "created" : svcChanged ? "updated" : "unchanged")}");
        foreach (var u in userConfigs)
        {
            RustDeskConfigFile.Apply(u, createIfMissing: false, out bool ch);
            Log.Info($"    User config {(ch ? "updated" : "unchanged")}: {u}");
        }
    }

    /// <summary>
    /// Records what the machine already had. Read-only; writes nothing.
    /// </summary>
    private static void LogCurrentSettings(string serviceConfig, List<string> userConfigs)
    {
        // For each option key in EltevexOptions, logs '(absent)' when the key is missing,
        // '(empty)' when present but empty, and the value otherwise. A missing file logs one line
        // and is skipped.
        void Dump(string label, string path)
        {
            if (!File.Exists(path))
            {
                Log.Info($"     {label} {path}: (file does not exist)");
                return;
            }
            var parts = new List<string>();
            foreach (var (key, _) in RustDeskConfigFile.EltevexOptions)
            {
                string val = RustDeskConfigFile.TryGetOption(path, key, out string? current)
                    ? (string.IsNullOrEmpty(current) ? "(empty)" : current)
                    : "(absent)";
                parts.Add($"{key}={val}");
            }
            Log.Info($"     {label} {path}");
            Log.Info("       " + string.Join("  ", parts));
        }

        Log.Info("[4b] RustDesk settings as found (before any change):");
        Dump("SERVICE", serviceConfig);
        foreach (var u in userConfigs)
        {
            Dump("USER   ", u);
        }
    }

    /// <summary>
    /// Returns the service config result alone; user config results are logged as advisory and
    /// never change the outcome.
    /// </summary>
    private static bool VerifyAll(string serviceConfig, List<string> userConfigs)
    {
        var svc = RustDeskConfigFile.Verify(serviceConfig);
        Log.Info($"    SERVICE {(svc.Ok ? "OK" : "FAIL")}: {svc.Detail}");
        foreach (var u in userConfigs)
        {
            var user = RustDeskConfigFile.Verify(u);
            Log.Info($"    USER {(user.Ok ? "OK" : "DRIFT (advisory)")}: {u} -> {user.Detail}");
        }
        return svc.Ok;
    }

    /// <summary>
    /// Returns the given code unchanged, so the exit code reports the step that failed, not the
    /// rollback.
    /// </summary>
    private ExitCode RollBack(string serviceName, string reason, ExitCode code)
    {
        Log.Warn($"    Rolling back ({reason})...");
        // The service must be stopped for a safe restore even if it is currently running
        // the new (bad) configuration.
        if (!RustDeskService.Stop(serviceName, out _))
        {
            Log.Warn("    Service did not stop before restore; restoring anyway.");
        }
        // With no backup, restore counts as succeeded, so no manual-recovery line is logged.
        bool restored = _backup?.RestoreAll() ?? true;
        _backup?.WriteManifest($"ROLLED BACK: {reason}; restore ok={restored}");

        // The start is attempted whether or not the restore worked, so the machine is not left
        // without a running service.
        if (!RustDeskService.Start(serviceName))
        {
            Log.Error("    THE RUSTDESK SERVICE IS NOT RUNNING AFTER ROLLBACK. This PC may have no remote support until it is restarted or repaired.");
        }
        else
        {
            Log.Info("    Service running again with the restored configuration.");
        }
        if (!restored && _backup != null)
        {
            Log.Error($"    Manual recovery: copy the files in {_backup.Root} back to the paths listed in MANIFEST.txt, then restart the RustDesk service.");
        }
        return code;
    }

    /// <summary>
    /// Returns Success or RegistrationNotConfirmed. Only the 'unconfirmed' registration state
    /// changes the exit code; every other step here is logged and advisory.
    /// </summary>
    private ExitCode Finish(string exe, string serviceName, string serviceConfig, List<string> userConfigs, bool serviceRestarted)
    {
        // ---- 13. Did this machine actually become reachable? --------------------
        // Reading the file tells us what RustDesk was told to do; it says nothing
        // about whether it succeeded.
        Log.Info(serviceRestarted
            ? "[13] Service was restarted - waiting for this PC to register with the ELTEVEX server..."
            : "[13] Service was not restarted - reading its existing registration from the RustDesk log...");
        // serviceRestarted tells the check whether to wait up to 90 s for a new registration or to
        // read the existing one.
        var reg = RegistrationCheck.Wait(TimeSpan.FromSeconds(90), serviceRestarted);
        switch (reg.State)
        {
            case "confirmed":
                Log.Info($"     REGISTERED: {reg.Detail}");
                break;
            case "unconfirmed":
                Log.Error($"     NOT REGISTERED: {reg.Detail}");
                Log.Error("     The settings are correct but this PC was not seen checking in with the ELTEVEX server.");
                Log.Error("     Usual causes: the site's firewall blocks outbound UDP 21116, or the service has not finished starting.");
                break;
            // Any state other than 'confirmed' or 'unconfirmed' is reported as unknown and does
            // not fail the run.
            default:
                Log.Warn($"     REGISTRATION UNKNOWN: {reg.Detail}");
                Log.Warn("     This is not a failure. The Support ID is shown as usual; confirm with an inbound connection.");
                break;
        }

        if (reg.IdChanged)
        {
            // The ID genuinely changed because the server rejected the old one, which is
            // why the ID below is fetched fresh rather than taken from the cache.
            Log.Warn("     The server rejected this PC's previous ID (UUID_MISMATCH); RustDesk has chosen a new one.");
            // Short pause before asking the client for its ID, so the live query below sees the
            // newly chosen one.
            Thread.Sleep(TimeSpan.FromSeconds(5));
        }

        MachineState.Write(ProductInfo.RegRegistrationState, reg.State);
        MachineState.Write(ProductInfo.RegRegistrationDetail, ProcessRunner.Truncate(reg.Detail, 400));
        MachineState.Write(ProductInfo.RegRegistrationUtc, DateTime.UtcNow.ToString("O"));

        // ---- 14. Support ID -----------------------------------------------------
        var idResult = SupportId.QueryLive(exe);
        if (idResult.Id != null)
        {
            SupportId.Cache(idResult.Id);
            Log.Info($"[14] Support ID retrieved and cached ({idResult.Detail}).");
        }
        else
        {
            Log.Warn($"[14] Support ID not available yet ({idResult.Detail}). The app will retry when opened.");
        }

        // ---- 15. Operational VERIFY (advisory) ----------------------------------
        Log.Info("[15] Operational checks (advisory):");
        // Reachability results are only logged and never affect the exit code.
        CheckReachable(ServerHost, ProductInfo.HbbsTcpPort);
        CheckReachable(ServerHost, ProductInfo.RelayTcpPort);
        ScanServiceLog();

        // ---- 16. Final service state --------------------------------------------
        var finalFacts = RustDeskService.Describe(serviceName);
        Log.Info("[16] Final service state: " + (finalFacts?.Status.ToString() ?? "unknown")
                 + " / " + (finalFacts?.StartType.ToString() ?? "unknown"));

        // Written on every finishing run, including runs that changed nothing.
        MachineState.Write(ProductInfo.RegConfiguredVersion, ProductInfo.Version);
        MachineState.Write(ProductInfo.RegConfiguredUtc, DateTime.UtcNow.ToString("O"));
        MachineState.Write(ProductInfo.RegInstallDir, AppContext.BaseDirectory);

        Log.Plain("");
        Log.Plain("==========================================");
        Log.Plain($"  ELTEVEX Remote Support: configuration {(serviceRestarted ? "applied" : "already correct")}");
        Log.Plain("==========================================");
        Log.Plain($"  ID server    : {ServerHost}");
        Log.Plain($"  Relay server : {ServerHost}");
        Log.Plain($"  API server   : (absent)");
        Log.Plain(string.IsNullOrEmpty(ServerKey)
            ? "  Key          : (absent - keyless mode)"
            : $"  Key          : ELTEVEX server key ({ServerKey[..6]}...)");
        Log.Plain($"  Accept policy: click (the person at the PC must accept each session)");
        Log.Plain($"  Support ID   : {(idResult.Id != null ? SupportId.Format(idResult.Id) : "(not yet available)")}");
        Log.Plain($"  Registered   : {reg.State}");
        if (_backup != null)
        {
            Log.Plain($"  Backup       : {_backup.Root}");
        }
        Log.Plain($"  Log          : {Log.Path}");
        Log.Plain("");
        Log.Plain("  A passing configuration check is not proof of remote support.");
        Log.Plain("  Confirm with an actual inbound connection (TEST-PLAN.md).");

        if (reg.State == "unconfirmed")
        {
            Log.Plain("");
            Log.Plain("  WARNING: this PC has not been seen registering with the ELTEVEX server.");
            Log.Plain("  Do not give the Support ID to ELTEVEX IT yet - the server would not find it.");
            return ExitCode.RegistrationNotConfirmed;
        }
        return ExitCode.Success;
    }

    /// <summary>
    /// Waits at most 5 s for the connect. A timeout yields false without an exception, and the
    /// client is disposed on leaving the method.
    /// </summary>
    private static void CheckReachable(string host, int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var task = client.ConnectAsync(host, port);
            bool ok = task.Wait(TimeSpan.FromSeconds(5)) && client.Connected;
            Log.Info($"     TCP {host}:{port} reachable: {ok}");
        }
        catch (Exception ex)
        {
            // Task.Wait wraps connect errors in AggregateException, so the inner exception is
            // unwrapped for a readable message.
            var inner = (ex as AggregateException)?.InnerException ?? ex;
            Log.Warn($"     TCP {host}:{port} reachable: false ({inner.GetType().Name}: {inner.Message})");
        }
    }

    /// <summary>
    /// Reads the newest *.log by write time and keeps its last 150 lines. Each line matching any
    /// keyword, ignoring case, is printed once; printing stops after 25 lines. Any exception only
    /// warns.
    /// </summary>
    private static void ScanServiceLog()
    {
        try
        {
            string dir = RustDeskLocator.ServiceLogDirectory;
            if (!Directory.Exists(dir))
            {
                Log.Info("     Service log directory not present yet.");
                return;
            }
            var latest = new DirectoryInfo(dir).EnumerateFiles("*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latest == null)
            {
                Log.Info("     No service log file found.");
                return;
            }
            // RustDesk holds its log file open for writing, so open read-only with
            // full sharing.
            string[] lines;
            using (var fs = new FileStream(latest.FullName, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs))
            {
                // Splitting on newline alone can leave a trailing carriage return, which Trim
                // removes before the line is printed.
                lines = reader.ReadToEnd().Split('\n').TakeLast(150).ToArray();
            }
            // LastWriteTime here is local time, while the file was picked by its UTC write time.
            Log.Info($"     Service log: {latest.Name} (modified {latest.LastWriteTime:HH:mm:ss})");
            string[] interesting = { "key mismatch", "invalid key", "rendezvous", "relay", "error", "failed" };
            int shown = 0;
            foreach (var line in lines)
            {
                foreach (var word in interesting)
                {
                    if (line.Contains(word, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Info("       | " + ProcessRunner.Truncate(line.Trim(), 200));
                        shown++;
                        break;
                    }
                }
                if (shown >= 25) break;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"     Log scan failed: {ex.GetType().Name}: {ex.Message}");
        }
    }
}
