/*
 * Resolves a language selector and a text key to a display string for the setup and uninstall
 * screens. Callers pass either an InstallerLanguage value or a raw code string. Both forms
 * collapse to "en" or "de", which picks one of two static dictionaries, and Format layers
 * composite formatting over that same lookup. The dictionaries and the embedded legal notices are
 * built once, when the type is first used. After that they are only read through TryGetValue, so
 * calls need no set-up or ordering and never change shared state. The enum and string entry points
 * therefore give the same answer for the same language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZenroNia.Localization;

/// <summary>
/// Static lookup of installer and uninstaller wording for two languages. Only "en" selects English;
/// every other code, including null, empty or unknown ones, yields German. A key missing from the
/// English table falls back to the German entry, and a key missing from both comes back unchanged,
/// so the wizard shows the key itself rather than throwing.
/// </summary>
public static class InstallerTextCatalog
{
    /// <summary>
    /// Identifier for the wording of the legal notices below. Both legal texts are meant to read as
    /// one version, so a change to either text goes with a new value here.
    /// </summary>
    public const string LegalVersion = "SYLERIX-QSYS-LEGAL-2026-05-11";

    /// <summary>
    /// German legal notice, served under the "LegalText" key. As a raw string literal, its lines
    /// and blank lines are kept exactly as written, and the indentation of the closing quotes sets
    /// how much leading whitespace is stripped.
    /// </summary>
    private const string GermanLegalText = """
Rechtstexte für RenlaTo

Anbieter und Verantwortlicher:
Beispiel Software IT - Jan Beispiel
Jan Beispiel
Beispielweg 1, 12345 Beispielstadt
Deutschland
E-Mail: info@provider.example
Website: https://provider.example

1. Allgemeine Geschäftsbedingungen
Diese Rechtstexte gelten für die Installation und Nutzung von RenlaTo. Die kostenlose Grundversion darf ohne Lizenzschlüssel installiert, genutzt und aktualisiert werden. Ultimate-Funktionen sind in der Anwendung enthalten, werden aber erst nach Eingabe eines gültigen Lizenzschlüssels freigeschaltet.

Der Anbieter entwickelt und vertreibt Softwarelösungen, digitale Produkte, Lizenzen, Erweiterungen und IT-Dienstleistungen. Der konkrete Leistungsumfang ergibt sich aus der jeweiligen Produktbeschreibung, dem Angebot oder der individuellen Vereinbarung. Updates können technische Änderungen, Fehlerkorrekturen und Funktionsanpassungen enthalten. Ein Anspruch auf dauerhaft unveränderte Funktionen besteht nicht, sofern dies nicht ausdrücklich schriftlich vereinbart wurde.

2. Nutzungsrechte und Lizenzbestimmungen
Der Nutzer erhält ein einfaches, nicht ausschließliches und nicht übertragbares Nutzungsrecht an der Software. Die Software darf nicht weiterverkauft, öffentlich bereitgestellt, ohne Erlaubnis vervielfältigt, zurückentwickelt oder in Schutzmechanismen verändert werden, soweit dies gesetzlich nicht ausdrücklich erlaubt ist. Marken, Logos und Urhebervermerke dürfen nicht entfernt werden.

3. Datenschutz
RenlaTo kann technische Daten verarbeiten, die für Installation, Updates, Lizenzprüfung, Support, Diagnose und Fehleranalyse erforderlich sind. Dazu können Versionsinformationen, Betriebssystemdaten, Geräteinformationen, Hardwarekennungen, Lizenzinformationen, Fehlerberichte, Logdateien und Nutzungsdaten gehören. Diagnose- und Supportdaten werden nur übertragen, wenn der Nutzer dies ausdrücklich auslöst oder zustimmt.

Die Verarbeitung erfolgt auf Grundlage der Vertragserfüllung, der Einwilligung oder berechtigter Interessen im Sinne der DSGVO. Personenbezogene Daten werden nur so lange gespeichert, wie es für den jeweiligen Zweck erforderlich ist oder gesetzliche Aufbewahrungspflichten bestehen. Betroffene Personen haben Rechte auf Auskunft, Berichtigung, Löschung, Einschränkung, Datenübertragbarkeit, Widerspruch und Widerruf erteilter Einwilligungen.

4. Haftungsausschluss
Die Software wird mit größtmöglicher Sorgfalt entwickelt. Aufgrund der Komplexität moderner Hardware- und Softwaresysteme kann keine vollständige Fehlerfreiheit, permanente Verfügbarkeit oder uneingeschränkte Kompatibilität garantiert werden. Die Nutzung von Diagnose-, Analyse-, Wartungs- und Optimierungsfunktionen erfolgt auf eigene Verantwortung.

Der Anbieter haftet unbeschränkt nur bei Vorsatz, grober Fahrlässigkeit, Schäden aus der Verletzung von Leben, Körper oder Gesundheit sowie bei gesetzlich zwingender Haftung. Soweit gesetzlich zulässig, ist eine Haftung für indirekte Schäden, Folgeschäden, Datenverlust, entgangenen Gewinn, Betriebsunterbrechungen, Hardwaredefekte, Systeminstabilitäten, Drittsoftware-Probleme oder Schäden infolge fehlender Backups ausgeschlossen.

Vor produktiver Nutzung sollten vollständige Datensicherungen angelegt, Wiederherstellungspunkte erstellt und wichtige Systeme nicht ohne vorherige Tests verändert werden.

5. Support und Updates
Supportleistungen erfolgen freiwillig oder nach individueller Vereinbarung. Updates der normalen Programmversion müssen ohne Lizenzschlüssel möglich sein. Lizenzschlüssel betreffen ausschließlich die Freischaltung der Ultimate-Funktionen.

6. Impressum und Streitbeilegung
Angaben gemäß § 5 TMG: Beispiel Software IT - Jan Beispiel, Beispielweg 1, 12345 Beispielstadt, Deutschland. Verantwortlich für den Inhalt: Jan Beispiel.

Die Europäische Kommission stellt eine Plattform zur Online-Streitbeilegung bereit: https://ec.europa.eu/consumers/odr/
Der Anbieter ist nicht verpflichtet und nicht bereit, an Streitbeilegungsverfahren vor einer Verbraucherschlichtungsstelle teilzunehmen.
""";

    /// <summary>
    /// English counterpart of the German legal notice, served under the same "LegalText" key. Its
    /// sections and numbering follow the German text so both readers see the same structure.
    /// </summary>
    private const string EnglishLegalText = """
Legal notices for RenlaTo

Provider and controller:
Beispiel Software IT - Jan Beispiel
Jan Beispiel
Beispielweg 1, 12345 Beispielstadt
Germany
Email: info@provider.example
Website: https://provider.example

1. Terms and conditions
These legal notices apply to the installation and use of RenlaTo. The free base version may be installed, used and updated without a license key. Ultimate features are included in the application, but are unlocked only after entering a valid license key.

The provider develops and distributes software solutions, digital products, licenses, extensions and IT services. The exact scope of services is defined by the applicable product description, offer or individual agreement. Updates may include technical changes, bug fixes and feature adjustments. There is no claim to permanently unchanged functionality unless expressly agreed in writing.

2. Usage rights and license terms
The user receives a simple, non-exclusive and non-transferable right to use the software. The software may not be resold, publicly made available, copied without permission, reverse engineered or modified to bypass protection mechanisms unless expressly permitted by law. Trademarks, logos and copyright notices may not be removed.

3. Privacy notice
RenlaTo may process technical data required for installation, updates, license checks, support, diagnostics and error analysis. This may include version information, operating system data, device information, hardware identifiers, license information, error reports, log files and usage data. Diagnostic and support data is transmitted only when the user explicitly initiates or approves it.

Processing is based on contract performance, consent or legitimate interests under the GDPR. Personal data is stored only as long as required for the relevant purpose or statutory retention obligations. Data subjects have the rights of access, rectification, erasure, restriction, portability, objection and withdrawal of consent.

4. Disclaimer
The software is developed with the greatest possible care. Due to the complexity of modern hardware and software environments, complete freedom from errors, permanent availability or unrestricted compatibility cannot be guaranteed. Use of diagnostic, analysis, maintenance and optimization functions is at the user's own risk.

The provider has unlimited liability only for intent, gross negligence, injury to life, body or health, and mandatory statutory liability. To the extent permitted by law, liability for indirect damages, consequential damages, data loss, lost profits, business interruption, hardware defects, system instability, third-party software issues or damage resulting from missing backups is excluded.

Before production use, users should create full backups, restore points and test changes before applying them to important systems.

5. Support and updates
Support services are voluntary or subject to individual agreement. Updates of the normal program version must be possible without a license key. License keys are used only to unlock Ultimate features.

6. Legal notice and dispute resolution
Legal notice according to German law: Beispiel Software IT - Jan Beispiel, Beispielweg 1, 12345 Beispielstadt, Germany. Responsible for content: Jan Beispiel.

The European Commission provides a platform for online dispute resolution: https://ec.europa.eu/consumers/odr/
The provider is not obliged and not willing to participate in dispute resolution proceedings before a consumer arbitration board.
""";

    /// <summary>
    /// Collapses any input to one of the two supported codes. "EN" and "En" become "en"; null, "",
    /// "fr" or "en-US" become "de", because the comparison is exact apart from case.
    /// </summary>
    public static string NormalizeLanguageCode(string languageCode)
    {
        // The static string.Equals overload accepts null on either side, so a null code reaches
        // the "de" branch without an exception. Ordinal comparison ignores the machine's culture,
        // so the result does not change with regional settings. Nothing is trimmed, so "en " with
        // a trailing space or " en" still selects German.
        return string.Equals(languageCode, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
    }

    /// <summary>
    /// Same rule as the code normalization, but returning the enum, so Parse and Code round-trip:
    /// Code(Parse("EN")) is "en" and Code(Parse("xx")) is "de".
    /// </summary>
    public static InstallerLanguage Parse(string languageCode)
    {
        // This repeats the test in NormalizeLanguageCode instead of calling it, so the two must be
        // edited together. If only one is widened, for example to accept "en-US", Text(Parse(x),
        // key) and Text(x, key) would pick different tables for the same input. Parse(null) and
        // Parse("") both give German.
        return string.Equals(languageCode, "en", StringComparison.OrdinalIgnoreCase) ? InstallerLanguage.English : InstallerLanguage.German;
    }

    /// <summary>
    /// Any enum value other than English maps to "de", which also covers values cast from integers
    /// outside the declared members.
    /// </summary>
    public static string Code(InstallerLanguage language)
    {
        // This is the only conversion from the enum to a table code, so adding a third language
        // needs a branch here as well as in both string tests above. For example,
        // Code(InstallerLanguage.German) gives "de", and that code is then normalized again
        // unchanged inside Text.
        return language == InstallerLanguage.English ? "en" : "de";
    }

    /// <summary>
    /// Routes through the code form so the enum and string overloads share one lookup and one
    /// fallback chain.
    /// </summary>
    public static string Text(InstallerLanguage language, string key)
    {
        // Code returns a code that is already normalized, so the second normalization inside the
        // string overload leaves it as it is. For example, Text(InstallerLanguage.English,
        // "Close") resolves to "en" and returns "Close". The German value resolves to "de" and
        // returns "Schließen".
        return Text(Code(language), key);
    }

    /// <summary>
    /// Looks a key up in the active language's table, then in the German table, then returns the
    /// key unchanged.
    /// </summary>
    public static string Text(string languageCode, string key)
    {
        // NormalizeLanguageCode already returns lowercase "en" or "de", so the case-insensitive
        // comparison here only repeats the same selection.
        var table = string.Equals(NormalizeLanguageCode(languageCode), "en", StringComparison.OrdinalIgnoreCase) ? EnglishTexts : GermanTexts;
        // Fallback order: active table, then German, then the key. On the German path the second
        // lookup repeats the first and can only end in the key. Both tables compare keys ignoring
        // case, so "windowtitle" finds "WindowTitle". A null key makes TryGetValue throw rather
        // than fall through.
        return table.TryGetValue(key, out var value) ? value : GermanTexts.TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>
    /// Fills placeholders such as {0}/{1} in "ProgressFiles", e.g. Format("en", "ProgressFiles", 3,
    /// 12) gives "Installing files (3/12).". The invariant culture keeps numbers and dates in
    /// arguments the same regardless of the machine's regional settings. If the text has more
    /// placeholders than args are passed, string.Format throws a FormatException. When the key
    /// falls back to itself, any braces in the key are parsed as placeholders too.
    /// </summary>
    public static string Format(string languageCode, string key, params object[] args)
    {
        // Arguments beyond the highest placeholder are ignored, so Format("de",
        // "ErrorMissingFiles", "a.dll", "b.dll") gives "Die Installation ist unvollständig. Es
        // fehlen: a.dll". A table value that needs a literal brace must write it doubled ("{{" or
        // "}}") if it is ever passed through here, because a single brace would be read as a
        // placeholder. Texts without placeholders, such as "LegalText", come back unchanged apart
        // from that brace handling.
        return string.Format(CultureInfo.InvariantCulture, Text(languageCode, key), args);
    }

    /// <summary>
    /// Primary table and the fallback for every language. A key added only here is still served to
    /// English callers, but in German. Placeholder numbering must match between the two tables
    /// because callers pass one argument list for either language.
    /// </summary>
    private static readonly Dictionary<string, string> GermanTexts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WindowTitle"] = "RenlaTo Setup",
        ["ProductTitle"] = "RenlaTo Setup",
        ["LanguageGerman"] = "Deutsch",
        ["LanguageEnglish"] = "English",
        ["Close"] = "Schließen",
        ["Back"] = "Zurück",
        ["Next"] = "Weiter",
        ["StepWelcome"] = "Willkommen",
        ["StepWelcomeHint"] = "Sprache und Überblick",
        ["StepLegal"] = "Rechtstexte",
        ["StepLegalHint"] = "Lesen und bestätigen",
        ["StepOptions"] = "Optionen",
        ["StepOptionsHint"] = "Zielordner und Verknüpfungen",
        ["WelcomeHeading"] = "Willkommen bei RenlaTo",
        ["WelcomeSubtitle"] = "Dieser Assistent installiert RenlaTo und den SensorHelper in wenigen Schritten.",
        ["WelcomeIntroTitle"] = "Systemanalyse mit Substanz",
        ["WelcomeIntroText"] = "RenlaTo verbindet präzise Hardwareerkennung, Live-Telemetrie, Diagnose und reproduzierbare Benchmarks in einer zentralen Windows-Anwendung. Der SensorHelper stellt dafür lokale Messwerte sicher und nachvollziehbar bereit.",
        ["WelcomePointOneTitle"] = "Transparent und verständlich",
        ["WelcomePointOneText"] = "Hardwarezustand, Sensorwerte und Diagnosen klar aufbereitet.",
        ["WelcomePointTwoTitle"] = "Messbar und vergleichbar",
        ["WelcomePointTwoText"] = "Reproduzierbare Tests liefern belastbare Werte für Diagnose und Zalberio Ranking.",
        ["LanguageChoiceTitle"] = "Sprache auswählen",
        ["LanguageChoiceText"] = "Die gewählte Sprache wird für diesen Assistenten, Installationsinformationen und Verknüpfungen verwendet.",
        ["LegalHeading"] = "Rechtstexte prüfen",
        ["LegalSubtitle"] = "Bitte lies die Rechtstexte vollständig. Die Installation kann erst fortgesetzt werden, wenn du die Bedingungen bestätigst.",
        ["LegalRequiredForNext"] = "Bitte bestätige die Rechtstexte, um fortzufahren.",
        ["MainHeading"] = "Installation vorbereiten",
        ["MainSubtitle"] = "Wähle Zielordner, Sprache und Verknüpfungen für RenlaTo.",
        ["InstallPathLabel"] = "Installationsordner",
        ["Browse"] = "Durchsuchen",
        ["DesktopTitle"] = "Desktop-Symbol",
        ["DesktopText"] = "Erstellt eine Verknüpfung auf dem Desktop.",
        ["StartMenuTitle"] = "Startmenü-Eintrag",
        ["StartMenuText"] = "Legt Zalberio im Startmenü ab.",
        ["QuickLaunchTitle"] = "Schnellstart-Eintrag",
        ["QuickLaunchText"] = "Erstellt einen Eintrag im Windows-Schnellstart.",
        ["LaunchTitle"] = "Nach Installation starten",
        ["LaunchText"] = "Öffnet Zalberio erst nach dem finalen Schließen des Setups.",
        ["LegalTitle"] = "Rechtstexte",
        ["AcceptTitle"] = "Rechtstexte akzeptieren",
        ["AcceptText"] = "Ich akzeptiere AGB, Datenschutzhinweise, Haftungsausschluss und Impressum.",
        ["ReadyInstall"] = "Bereit für die Installation.",
        ["AcceptRequired"] = "Bitte akzeptiere die Rechtstexte, bevor die Installation gestartet wird.",
        ["Installing"] = "Installiere...",
        ["Install"] = "Installieren",
        ["Retry"] = "Erneut versuchen",
        ["InstallCompleted"] = "RenlaTo wurde erfolgreich installiert.",
        ["InstallFailed"] = "Installation fehlgeschlagen.",
        ["LaunchOnCloseLog"] = "RenlaTo wird gestartet, sobald du das Setup über „Schließen“ beendest.",
        ["BrowseTitle"] = "Installationsordner auswählen",
        ["RightTitle"] = "Premium Setup",
        ["ScopeLabel"] = "Installationsumfang",
        ["ScopeValue"] = "RenlaTo + SensorHelper",
        ["TechLabel"] = "Installer-Technologie",
        ["TechValue"] = "SYLERIX Setup Frontend",
        ["VersionLabel"] = "Version",
        ["DeployTitle"] = "Bereit für Deployment",
        ["DeployText"] = "Die Setup-EXE enthält alle veröffentlichten Programmdateien.",
        ["UninstallWindowTitle"] = "RenlaTo deinstallieren",
        ["UninstallHeader"] = "RenlaTo deinstallieren",
        ["UninstallMainHeading"] = "Software entfernen",
        ["UninstallSubtitle"] = "RenlaTo wird aus dem gewählten Installationsordner entfernt. Deine Systemdaten und Windows-Einstellungen bleiben unverändert.",
        ["UninstallPathLabel"] = "Installationsordner",
        ["UninstallReady"] = "Bereit für die Deinstallation.",
        ["UninstallInfoTitle"] = "Die Deinstallation entfernt Programmdateien, Verknüpfungen und den Windows-Deinstallationseintrag.",
        ["UninstallInfoText"] = "Lizenzdaten und Windows-Systemeinstellungen werden nicht verändert.",
        ["Cancel"] = "Abbrechen",
        ["Uninstall"] = "Deinstallieren",
        ["Uninstalling"] = "Deinstalliere...",
        ["UninstallCompleted"] = "RenlaTo wurde deinstalliert.",
        ["UninstallFailed"] = "Deinstallation fehlgeschlagen.",
        ["UninstallRetry"] = "Erneut versuchen",
        ["UninstallFinalCleanup"] = "Der Installationsordner wird nach dem Schließen des Fensters final bereinigt.",
        ["ErrorSelectInstallFolder"] = "Bitte wähle einen Installationsordner aus.",
        ["ProgressPrepareFolder"] = "Installationsordner wird vorbereitet.",
        ["ProgressExtract"] = "Installationsdateien werden entpackt.",
        ["ProgressVerify"] = "Installation wird geprüft.",
        ["ProgressPrepareUninstall"] = "Deinstallation wird vorbereitet.",
        ["ProgressWriteInfo"] = "Installationsinformationen werden geschrieben.",
        ["ProgressShortcuts"] = "Verknüpfungen werden erstellt.",
        ["ProgressSuccess"] = "Installation erfolgreich abgeschlossen.",
        ["ProgressFiles"] = "Dateien werden installiert ({0}/{1}).",
        ["ErrorPayloadMissing"] = "Das Setup enthält keine Installationsdaten. Bitte das Build-Skript erneut ausführen.",
        ["ErrorMissingFiles"] = "Die Installation ist unvollständig. Es fehlen: {0}",
        ["ErrorUninstallPathMissing"] = "Der Installationsordner wurde nicht gefunden.",
        ["ProgressAlreadyRemoved"] = "RenlaTo ist bereits entfernt.",
        ["ProgressStopProcesses"] = "Laufende Zalberio-Prozesse werden beendet.",
        ["ProgressRemoveShortcuts"] = "Verknüpfungen werden entfernt.",
        ["ProgressRemoveRegistry"] = "Windows-Deinstallationseintrag wird entfernt.",
        ["ProgressRemoveFiles"] = "Programmdateien werden entfernt.",
        ["ProgressPrepareCleanup"] = "Abschluss der Deinstallation wird vorbereitet.",
        ["ProgressUninstallCompleted"] = "Deinstallation abgeschlossen.",
        ["ErrorManifestMissing"] = "Das Installationsmanifest fehlt. Eine sichere automatische Deinstallation ist nicht möglich.",
        ["ErrorManifestBroken"] = "Das Installationsmanifest ist beschädigt. Eine sichere automatische Deinstallation ist nicht möglich.",
        ["ErrorShortcutHost"] = "Windows Script Host ist nicht verfügbar. Die Verknüpfung konnte nicht erstellt werden.",
        ["ErrorShortcutPrepare"] = "Die Verknüpfung konnte nicht vorbereitet werden.",
        ["ErrorInvalidPayloadPath"] = "Das Setup enthält einen ungültigen Dateipfad.",
        ["ErrorMissingExecutable"] = "Die Programmdatei wurde nach dem Entpacken nicht gefunden.",
        ["LegalText"] = GermanLegalText
    };

    /// <summary>
    /// Keys mirror the German table; a key left out here silently shows the German text instead of
    /// failing.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishTexts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WindowTitle"] = "RenlaTo Setup",
        ["ProductTitle"] = "RenlaTo Setup",
        ["LanguageGerman"] = "Deutsch",
        ["LanguageEnglish"] = "English",
        ["Close"] = "Close",
        ["Back"] = "Back",
        ["Next"] = "Next",
        ["StepWelcome"] = "Welcome",
        ["StepWelcomeHint"] = "Language and overview",
        ["StepLegal"] = "Legal notices",
        ["StepLegalHint"] = "Read and accept",
        ["StepOptions"] = "Options",
        ["StepOptionsHint"] = "Folder and shortcuts",
        ["WelcomeHeading"] = "Welcome to RenlaTo",
        ["WelcomeSubtitle"] = "This assistant installs RenlaTo and the SensorHelper in a few steps.",
        ["WelcomeIntroTitle"] = "System analysis with substance",
        ["WelcomeIntroText"] = "RenlaTo combines precise hardware detection, live telemetry, diagnostics and reproducible benchmarks in one Windows application. SensorHelper supplies the required local readings securely and transparently.",
        ["WelcomePointOneTitle"] = "Transparent and accessible",
        ["WelcomePointOneText"] = "Hardware health, sensor readings and diagnostics presented clearly.",
        ["WelcomePointTwoTitle"] = "Measurable and comparable",
        ["WelcomePointTwoText"] = "Reproducible tests provide reliable values for diagnostics and the Zalberio Ranking.",
        ["LanguageChoiceTitle"] = "Select language",
        ["LanguageChoiceText"] = "The selected language is used for this assistant, installation information and shortcuts.",
        ["LegalHeading"] = "Review legal notices",
        ["LegalSubtitle"] = "Please read the legal notices in full. Installation can continue only after you accept the terms.",
        ["LegalRequiredForNext"] = "Please accept the legal notices to continue.",
        ["MainHeading"] = "Prepare installation",
        ["MainSubtitle"] = "Choose install folder, language and shortcuts for RenlaTo.",
        ["InstallPathLabel"] = "Installation folder",
        ["Browse"] = "Browse",
        ["DesktopTitle"] = "Desktop icon",
        ["DesktopText"] = "Creates a shortcut on the desktop.",
        ["StartMenuTitle"] = "Start menu entry",
        ["StartMenuText"] = "Adds Zalberio to the Start menu.",
        ["QuickLaunchTitle"] = "Quick Launch entry",
        ["QuickLaunchText"] = "Creates a Windows Quick Launch shortcut.",
        ["LaunchTitle"] = "Start after installation",
        ["LaunchText"] = "Starts Zalberio only after you close the setup window.",
        ["LegalTitle"] = "Legal notices",
        ["AcceptTitle"] = "Accept legal notices",
        ["AcceptText"] = "I accept the terms, privacy notice, disclaimer and legal notice.",
        ["ReadyInstall"] = "Ready for installation.",
        ["AcceptRequired"] = "Please accept the legal notices before starting the installation.",
        ["Installing"] = "Installing...",
        ["Install"] = "Install",
        ["Retry"] = "Try again",
        ["InstallCompleted"] = "RenlaTo has been installed successfully.",
        ["InstallFailed"] = "Installation failed.",
        ["LaunchOnCloseLog"] = "RenlaTo will start after you close this setup window.",
        ["BrowseTitle"] = "Select installation folder",
        ["RightTitle"] = "Premium Setup",
        ["ScopeLabel"] = "Installation scope",
        ["ScopeValue"] = "RenlaTo + SensorHelper",
        ["TechLabel"] = "Installer technology",
        ["TechValue"] = "SYLERIX Setup Frontend",
        ["VersionLabel"] = "Version",
        ["DeployTitle"] = "Ready for deployment",
        ["DeployText"] = "The setup executable contains all published program files.",
        ["UninstallWindowTitle"] = "Uninstall RenlaTo",
        ["UninstallHeader"] = "Uninstall RenlaTo",
        ["UninstallMainHeading"] = "Remove software",
        ["UninstallSubtitle"] = "RenlaTo will be removed from the selected installation folder. Your system data and Windows settings stay unchanged.",
        ["UninstallPathLabel"] = "Installation folder",
        ["UninstallReady"] = "Ready to uninstall.",
        ["UninstallInfoTitle"] = "The uninstall process removes program files, shortcuts and the Windows uninstall entry.",
        ["UninstallInfoText"] = "License data and Windows system settings are not changed.",
        ["Cancel"] = "Cancel",
        ["Uninstall"] = "Uninstall",
        ["Uninstalling"] = "Uninstalling...",
        ["UninstallCompleted"] = "RenlaTo has been uninstalled.",
        ["UninstallFailed"] = "Uninstall failed.",
        ["UninstallRetry"] = "Try again",
        ["UninstallFinalCleanup"] = "The installation folder will be cleaned up after this window is closed.",
        ["ErrorSelectInstallFolder"] = "Please choose an installation folder.",
        ["ProgressPrepareFolder"] = "Preparing installation folder.",
        ["ProgressExtract"] = "Extracting installation files.",
        ["ProgressVerify"] = "Verifying installation.",
        ["ProgressPrepareUninstall"] = "Preparing uninstaller.",
        ["ProgressWriteInfo"] = "Writing installation information.",
        ["ProgressShortcuts"] = "Creating shortcuts.",
        ["ProgressSuccess"] = "Installation completed successfully.",
        ["ProgressFiles"] = "Installing files ({0}/{1}).",
        ["ErrorPayloadMissing"] = "The setup does not contain installation data. Please run the build script again.",
        ["ErrorMissingFiles"] = "The installation is incomplete. Missing files: {0}",
        ["ErrorUninstallPathMissing"] = "The installation folder could not be found.",
        ["ProgressAlreadyRemoved"] = "RenlaTo has already been removed.",
        ["ProgressStopProcesses"] = "Stopping running Zalberio processes.",
        ["ProgressRemoveShortcuts"] = "Removing shortcuts.",
        ["ProgressRemoveRegistry"] = "Removing Windows uninstall entry.",
        ["ProgressRemoveFiles"] = "Removing program files.",
        ["ProgressPrepareCleanup"] = "Preparing final uninstall cleanup.",
        ["ProgressUninstallCompleted"] = "Uninstall completed.",
        ["ErrorManifestMissing"] = "The installation manifest is missing. A safe automatic uninstall is not possible.",
        ["ErrorManifestBroken"] = "The installation manifest is corrupted. A safe automatic uninstall is not possible.",
        ["ErrorShortcutHost"] = "Windows Script Host is not available. The shortcut could not be created.",
        ["ErrorShortcutPrepare"] = "The shortcut could not be prepared.",
        ["ErrorInvalidPayloadPath"] = "The setup contains an invalid file path.",
        ["ErrorMissingExecutable"] = "The program executable was not found after extraction.",
        ["LegalText"] = EnglishLegalText
    };
}
