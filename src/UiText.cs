using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peldevik.RfidProgrammer
{
    /// <summary>
    /// The window's texts in French, English and German. French is the key: T returns it as is for
    /// FR, and for any text that has no translation.
    /// </summary>
    internal static class UiText
    {
        private static readonly Dictionary<string, string[]> Texts = new Dictionary<string, string[]>
        {
            // Main window.
            { "Connexion USB", new[] { "USB connection", "USB-Verbindung" } },
            { "Actualiser", new[] { "Refresh", "Aktualisieren" } },
            { "Connecter", new[] { "Connect", "Verbinden" } },
            { "Déconnecter", new[] { "Disconnect", "Trennen" } },
            { "Imprimante RFID", new[] { "RFID printer", "RFID-Drucker" } },
            { "Détection automatique • 57 600 bauds", new[] { "Automatic detection • 57,600 baud", "Automatische Erkennung • 57.600 Baud" } },
            { "{0} • Firmware {1} • Puissance {2} dBm • Adresse 0x{3:X2}", new[] { "{0} • Firmware {1} • Power {2} dBm • Address 0x{3:X2}", "{0} • Firmware {1} • Leistung {2} dBm • Adresse 0x{3:X2}" } },
            { "Lecture des puces", new[] { "Tag reading", "Transponder lesen" } },
            { "Lire maintenant", new[] { "Read now", "Jetzt lesen" } },
            { "Lecture continue", new[] { "Continuous reading", "Dauerlesen" } },
            { "Arrêter la lecture", new[] { "Stop reading", "Lesen stoppen" } },
            { "Effacer", new[] { "Clear", "Löschen" } },
            { "Copier sélection", new[] { "Copy selection", "Auswahl kopieren" } },
            { "Copier tout", new[] { "Copy all", "Alles kopieren" } },
            { "Copier la sélection", new[] { "Copy the selection", "Die Auswahl kopieren" } },
            { "Copier tout le tableau", new[] { "Copy the whole table", "Die ganze Tabelle kopieren" } },
            { "LECTURES", new[] { "READS", "LESUNGEN" } },
            { "DERNIÈRE", new[] { "LAST", "LETZTE" } },
            { "INDISP.", new[] { "N/A", "N. V." } },
            { "Programmer l’EPC", new[] { "Program the EPC", "EPC programmieren" } },
            { "EPC détecté", new[] { "Detected EPC", "Erkannter EPC" } },
            { "Numéro (1–16383) ou EPC CHRONELEC", new[] { "Number (1–16383) or CHRONELEC EPC", "Nummer (1–16383) oder CHRONELEC-EPC" } },
            { "Choisir dans le catalogue", new[] { "Choose from the catalog", "Aus dem Katalog wählen" } },
            { "Mot de passe d’accès", new[] { "Access password", "Zugangspasswort" } },
            { "Afficher", new[] { "Show", "Anzeigen" } },
            { "Copier l’EPC lu", new[] { "Copy the read EPC", "EPC übernehmen" } },
            { "Écrire et vérifier", new[] { "Write and verify", "Schreiben und prüfen" } },
            { "SÉCURITÉ CHRONELEC  Seuls un EPC du catalogue ou un EPC validé par le codec intégré peuvent être écrits.", new[] { "CHRONELEC SAFETY  Only a catalog EPC or an EPC validated by the built-in codec can be written.", "CHRONELEC-SICHERHEIT  Nur ein Katalog-EPC oder ein vom integrierten Codec bestätigter EPC kann geschrieben werden." } },
            { "Journal de test", new[] { "Test log", "Testprotokoll" } },
            { "CONNECTÉ", new[] { "CONNECTED", "VERBUNDEN" } },
            { "DÉCONNECTÉ", new[] { "DISCONNECTED", "GETRENNT" } },
            { "Connexion…", new[] { "Connecting…", "Verbindung…" } },
            { "Lecture…", new[] { "Reading…", "Lesen…" } },
            { "Contrôle de sécurité…", new[] { "Safety check…", "Sicherheitsprüfung…" } },
            { "Saisissez un numéro pour générer son EPC, ou choisissez une référence du catalogue.", new[] { "Enter a number to generate its EPC, or choose a catalog reference.", "Geben Sie eine Nummer ein, um ihren EPC zu erzeugen, oder wählen Sie eine Katalogreferenz." } },
            { "Généré pour le n° {0} • EPC {1} • PC {2}", new[] { "Generated for no. {0} • EPC {1} • PC {2}", "Erzeugt für Nr. {0} • EPC {1} • PC {2}" } },
            { "EPC CHRONELEC généré • numéro décodé : {0} • PC {1}", new[] { "Generated CHRONELEC EPC • decoded number: {0} • PC {1}", "Erzeugter CHRONELEC-EPC • dekodierte Nummer: {0} • PC {1}" } },
            { "BLOQUÉ : EPC non confirmé compatible CHRONELEC.", new[] { "BLOCKED: EPC not confirmed as CHRONELEC compatible.", "GESPERRT: EPC nicht als CHRONELEC-kompatibel bestätigt." } },
            { "Catalogue : n° {0} • {1}{2}", new[] { "Catalog: no. {0} • {1}{2}", "Katalog: Nr. {0} • {1}{2}" } },
            { "recommandé", new[] { "recommended", "empfohlen" } },
            { "Catalogue EPC chargé : {0} numéros, {1} références actives.", new[] { "EPC catalog loaded: {0} numbers, {1} active references.", "EPC-Katalog geladen: {0} Nummern, {1} aktive Referenzen." } },
            { "ERREUR CATALOGUE : {0}", new[] { "CATALOG ERROR: {0}", "KATALOGFEHLER: {0}" } },
            { "Catalogue indisponible", new[] { "Catalog unavailable", "Katalog nicht verfügbar" } },
            { "Catalogue : n° {0} sélectionné — {1}.", new[] { "Catalog: no. {0} selected — {1}.", "Katalog: Nr. {0} ausgewählt — {1}." } },
            { "Aucun port série détecté.", new[] { "No serial port detected.", "Keine serielle Schnittstelle erkannt." } },
            { "Ports détectés : {0}", new[] { "Ports detected: {0}", "Erkannte Schnittstellen: {0}" } },
            { "Branchez le lecteur puis cliquez sur Actualiser.", new[] { "Plug in the reader, then click Refresh.", "Schließen Sie das Lesegerät an und klicken Sie auf Aktualisieren." } },
            { "Lecteur absent", new[] { "No reader", "Kein Lesegerät" } },
            { "Connexion établie sur {0} — firmware {1}, puissance {2} dBm.", new[] { "Connected on {0} — firmware {1}, power {2} dBm.", "Verbunden über {0} — Firmware {1}, Leistung {2} dBm." } },
            { "ERREUR : {0}", new[] { "ERROR: {0}", "FEHLER: {0}" } },
            { "Connexion impossible", new[] { "Connection failed", "Verbindung fehlgeschlagen" } },
            { "Lecteur déconnecté.", new[] { "Reader disconnected.", "Lesegerät getrennt." } },
            { "Lecteur déconnecté", new[] { "Reader disconnected", "Lesegerät getrennt" } },
            { "ERREUR LECTURE : {0}", new[] { "READ ERROR: {0}", "LESEFEHLER: {0}" } },
            { "Lecture impossible", new[] { "Reading failed", "Lesen fehlgeschlagen" } },
            { "Puce détectée : {0} • PC {1} • TID {2}", new[] { "Tag detected: {0} • PC {1} • TID {2}", "Transponder erkannt: {0} • PC {1} • TID {2}" } },
            { "{0} ligne(s) copiée(s) avec EPC, PC et TID.", new[] { "{0} row(s) copied with EPC, PC and TID.", "{0} Zeile(n) mit EPC, PC und TID kopiert." } },
            { "Copie impossible : {0}", new[] { "Copy failed: {0}", "Kopieren fehlgeschlagen: {0}" } },
            { "Presse-papiers indisponible", new[] { "Clipboard unavailable", "Zwischenablage nicht verfügbar" } },
            { "Connectez le lecteur pour commencer.", new[] { "Connect the reader to begin.", "Verbinden Sie das Lesegerät, um zu beginnen." } },
            { "0 puce détectée", new[] { "0 tags detected", "0 Transponder erkannt" } },
            { "Aucune puce détectée. Posez une seule puce sur le lecteur.", new[] { "No tag detected. Place a single tag on the reader.", "Kein Transponder erkannt. Legen Sie einen einzigen Transponder auf das Lesegerät." } },
            { "1 puce détectée • prête pour test", new[] { "1 tag detected • ready for testing", "1 Transponder erkannt • bereit zum Test" } },
            { "●  Une seule puce détectée — programmation autorisée", new[] { "●  A single tag detected — programming allowed", "●  Ein einziger Transponder erkannt — Programmierung erlaubt" } },
            { "{0} puces détectées", new[] { "{0} tags detected", "{0} Transponder erkannt" } },
            { "●  Plusieurs puces détectées — programmation bloquée", new[] { "●  Several tags detected — programming blocked", "●  Mehrere Transponder erkannt — Programmierung gesperrt" } },
            { "Lecture continue démarrée.", new[] { "Continuous reading started.", "Dauerlesen gestartet." } },
            { "Lecture continue arrêtée.", new[] { "Continuous reading stopped.", "Dauerlesen gestoppt." } },
            { "EPC invalide", new[] { "Invalid EPC", "Ungültiger EPC" } },
            { "Aucune puce ne répond.", new[] { "No tag answers.", "Kein Transponder antwortet." } },
            { "{0} puces répondent.", new[] { "{0} tags answer.", "{0} Transponder antworten." } },
            { "L’écriture est annulée.", new[] { "Writing is cancelled.", "Das Schreiben wird abgebrochen." } },
            { "Le nouvel EPC est identique à l’EPC actuel.", new[] { "The new EPC is identical to the current EPC.", "Der neue EPC ist mit dem aktuellen EPC identisch." } },
            { "Aucune modification", new[] { "No change", "Keine Änderung" } },
            { "Numéro attendu : {0}", new[] { "Expected number: {0}", "Erwartete Nummer: {0}" } },
            { "Statut : {0}", new[] { "Status: {0}", "Status: {0}" } },
            { "Statut : généré par le codec CHRONELEC intégré", new[] { "Status: generated by the built-in CHRONELEC codec", "Status: vom integrierten CHRONELEC-Codec erzeugt" } },
            { "ATTENTION : cet EPC est absent du catalogue confirmé.", new[] { "WARNING: this EPC is not in the confirmed catalog.", "ACHTUNG: Dieser EPC fehlt im bestätigten Katalog." } },
            { "Vous allez modifier une seule puce.\n\nEPC actuel :\n{0}\n\nNouvel EPC :\n{1}{2}\n\nConfirmer l’écriture ?", new[] { "You are about to change a single tag.\n\nCurrent EPC:\n{0}\n\nNew EPC:\n{1}{2}\n\nConfirm writing?", "Sie ändern einen einzigen Transponder.\n\nAktueller EPC:\n{0}\n\nNeuer EPC:\n{1}{2}\n\nSchreiben bestätigen?" } },
            { "Confirmer la programmation", new[] { "Confirm programming", "Programmierung bestätigen" } },
            { "Programmation annulée par l’utilisateur.", new[] { "Programming cancelled by the user.", "Programmierung vom Benutzer abgebrochen." } },
            { "Programmation : {0} → {1}{2}", new[] { "Programming: {0} → {1}{2}", "Programmierung: {0} → {1}{2}" } },
            { "généré", new[] { "generated", "erzeugt" } },
            { "Le lecteur a accepté l’écriture, mais la relecture du nouvel EPC n’a pas pu être confirmée. Ne retirez pas la puce et relancez une lecture.", new[] { "The reader accepted the write, but reading back the new EPC could not be confirmed. Do not remove the tag and read again.", "Das Lesegerät hat das Schreiben angenommen, aber das Rücklesen des neuen EPC konnte nicht bestätigt werden. Entfernen Sie den Transponder nicht und lesen Sie erneut." } },
            { "L’EPC a été relu, mais son mot PC est {0} au lieu de {1}.", new[] { "The EPC was read back, but its PC word is {0} instead of {1}.", "Der EPC wurde zurückgelesen, aber sein PC-Wort ist {0} statt {1}." } },
            { "SUCCÈS : nouvel EPC relu et vérifié — {0}", new[] { "SUCCESS: new EPC read back and verified — {0}", "ERFOLG: neuer EPC zurückgelesen und geprüft — {0}" } },
            { "Programmation réussie.\n\nLe nouvel EPC a été relu et vérifié :\n{0}{1}", new[] { "Programming succeeded.\n\nThe new EPC was read back and verified:\n{0}{1}", "Programmierung erfolgreich.\n\nDer neue EPC wurde zurückgelesen und geprüft:\n{0}{1}" } },
            { "Généré par le codec CHRONELEC intégré", new[] { "Generated by the built-in CHRONELEC codec", "Vom integrierten CHRONELEC-Codec erzeugt" } },
            { "Puce programmée", new[] { "Tag programmed", "Transponder programmiert" } },
            { "ERREUR PROGRAMMATION : {0}", new[] { "PROGRAMMING ERROR: {0}", "PROGRAMMIERFEHLER: {0}" } },
            { "Programmation non confirmée", new[] { "Programming not confirmed", "Programmierung nicht bestätigt" } },
            { "Le mot de passe d’accès doit contenir exactement 8 caractères hexadécimaux.", new[] { "The access password must contain exactly 8 hexadecimal characters.", "Das Zugangspasswort muss genau 8 Hexadezimalzeichen enthalten." } },
            { "Le numéro CHRONELEC doit être compris entre {0} et {1}.", new[] { "The CHRONELEC number must be between {0} and {1}.", "Die CHRONELEC-Nummer muss zwischen {0} und {1} liegen." } },
            { "Le nouvel EPC doit contenir uniquement des caractères hexadécimaux (0–9, A–F).", new[] { "The new EPC must contain only hexadecimal characters (0–9, A–F).", "Der neue EPC darf nur Hexadezimalzeichen enthalten (0–9, A–F)." } },
            { "L’EPC CHRONELEC doit contenir exactement 24 caractères hexadécimaux.", new[] { "The CHRONELEC EPC must contain exactly 24 hexadecimal characters.", "Der CHRONELEC-EPC muss genau 24 Hexadezimalzeichen enthalten." } },
            { "EPC refusé : il n’est ni confirmé dans le catalogue, ni valide selon le codec CHRONELEC intégré.", new[] { "EPC rejected: it is neither confirmed in the catalog nor valid for the built-in CHRONELEC codec.", "EPC abgelehnt: Er ist weder im Katalog bestätigt noch für den integrierten CHRONELEC-Codec gültig." } },
            { "Historique effacé.", new[] { "History cleared.", "Verlauf gelöscht." } },
            // Catalogue service and statuses.
            { "Le catalogue EPC est introuvable. Placez {0} dans le même dossier que le logiciel.", new[] { "The EPC catalog cannot be found. Place {0} in the same folder as the software.", "Der EPC-Katalog wurde nicht gefunden. Legen Sie {0} in denselben Ordner wie die Software." } },
            { "Le fichier Excel ne contient pas de classeur valide.", new[] { "The Excel file does not contain a valid workbook.", "Die Excel-Datei enthält keine gültige Arbeitsmappe." } },
            { "L’onglet « Catalogue » est absent du fichier Excel.", new[] { "The “Catalogue” tab is missing from the Excel file.", "Das Blatt „Catalogue“ fehlt in der Excel-Datei." } },
            { "L’onglet Catalogue ne peut pas être ouvert.", new[] { "The Catalogue tab cannot be opened.", "Das Blatt Catalogue kann nicht geöffnet werden." } },
            { "Les données de l’onglet Catalogue sont introuvables.", new[] { "The data of the Catalogue tab cannot be found.", "Die Daten des Blatts Catalogue wurden nicht gefunden." } },
            { "La ligne d’en-tête Numéro / EPC est introuvable dans l’onglet Catalogue.", new[] { "The Numéro / EPC header row cannot be found in the Catalogue tab.", "Die Kopfzeile Numéro / EPC wurde im Blatt Catalogue nicht gefunden." } },
            { "La colonne « {0} » est absente du catalogue.", new[] { "The “{0}” column is missing from the catalog.", "Die Spalte „{0}“ fehlt im Katalog." } },
            { "Aucune référence EPC active et valide n’a été trouvée dans le catalogue.", new[] { "No active and valid EPC reference was found in the catalog.", "Im Katalog wurde keine aktive und gültige EPC-Referenz gefunden." } },
            { "Clone validé", new[] { "Validated clone", "Bestätigter Klon" } },
            { "Clone valide", new[] { "Valid clone", "Gültiger Klon" } },
            { "Référence observée", new[] { "Observed reference", "Beobachtete Referenz" } },
            { "Reference observee", new[] { "Observed reference", "Beobachtete Referenz" } },
            // Catalogue dialog.
            { "Catalogue EPC", new[] { "EPC catalog", "EPC-Katalog" } },
            { "Choisir", new[] { "Choose", "Auswählen" } },
            { "Annuler", new[] { "Cancel", "Abbrechen" } },
            { "Numéro", new[] { "Number", "Nummer" } },
            { "Statut", new[] { "Status", "Status" } },
            { "Source", new[] { "Source", "Quelle" } },
            { "Recommandé", new[] { "Recommended", "Empfohlen" } },
            { "Notes", new[] { "Notes", "Notizen" } },
            // USB reader service.
            { "Aucun lecteur ne répond sur {0}.", new[] { "No reader answers on {0}.", "Kein Lesegerät antwortet an {0}." } },
            { "Le lecteur ne répond pas.", new[] { "The reader does not answer.", "Das Lesegerät antwortet nicht." } },
            { "Réponse invalide du lecteur.", new[] { "Invalid response from the reader.", "Ungültige Antwort des Lesegeräts." } },
            { "Échec de la lecture des informations du lecteur (statut 0x{0:X2}).", new[] { "Reading the reader information failed (status 0x{0:X2}).", "Lesen der Lesegerät-Informationen fehlgeschlagen (Status 0x{0:X2})." } },
            { "Échec de l’inventaire (statut 0x{0:X2}).", new[] { "Inventory failed (status 0x{0:X2}).", "Inventur fehlgeschlagen (Status 0x{0:X2})." } },
            { "Échec de l’écriture de l’EPC (statut 0x{0:X2}).", new[] { "Writing the EPC failed (status 0x{0:X2}).", "Schreiben des EPC fehlgeschlagen (Status 0x{0:X2})." } },
            // Zebra printer service.
            { "Réponse d’identification inattendue de l’imprimante : {0}", new[] { "Unexpected identification answer from the printer: {0}", "Unerwartete Identifikationsantwort des Druckers: {0}" } },
            { "L’imprimante a fermé la connexion.", new[] { "The printer closed the connection.", "Der Drucker hat die Verbindung geschlossen." } },
            { "L’imprimante {0}:{1} n’a pas répondu dans les {2} secondes.", new[] { "The printer {0}:{1} did not answer within {2} seconds.", "Der Drucker {0}:{1} hat nicht innerhalb von {2} Sekunden geantwortet." } },
            { "Communication impossible avec l’imprimante {0}:{1} : {2}", new[] { "Cannot communicate with the printer {0}:{1}: {2}", "Keine Kommunikation mit dem Drucker {0}:{1} möglich: {2}" } },
            // Update check.
            { "Une nouvelle version du logiciel est disponible. Voulez-vous télécharger le MSI maintenant ?", new[] { "A new version of the software is available. Do you want to download the MSI now?", "Eine neue Version der Software ist verfügbar. Möchten Sie das MSI jetzt herunterladen?" } },
            { "Mise à jour disponible", new[] { "Update available", "Update verfügbar" } },
        };

        /// <summary>"FR", "EN" or "DE"; anything else reads as French.</summary>
        public static string Language { get; set; } = "FR";

        public static string T(string french)
        {
            string[] texts;
            if (french == null || !Texts.TryGetValue(french, out texts)) return french;
            if (Language == "EN") return texts[0];
            return Language == "DE" ? texts[1] : french;
        }

        public static string F(string frenchFormat, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, T(frenchFormat), args);
        }

        /// <summary>A PC or TID as the grid shows it: blank or unreadable reads as "INDISP.".</summary>
        public static string MemoryValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) || string.Equals(value, "INDISP.", StringComparison.OrdinalIgnoreCase) ? T("INDISP.") : value;
        }

        /// <summary>A catalogue status in the current language; an unknown status stays as typed.</summary>
        public static string CatalogValue(string value)
        {
            foreach (var pair in Texts)
            {
                if (string.Equals(pair.Key, value, StringComparison.OrdinalIgnoreCase)) return T(pair.Key);
            }
            return value;
        }
    }
}
