/*
 * Builds a self-contained HTML page as one string, in one of five languages picked through
 * PelnerelLanguage.Resolve, with English for anything else. Its button calls retryPanel on
 * window.sketchup, so the host decides what a retry does.
 */
namespace TalmeNex.Pelnerel.Core
{
    /// <summary>The in-memory page shown when the panel can't be reached.</summary>
    public static class OfflineSplash
    {
        public static string Html(string lang)
        {
            string title, text, retry;
            // Resolve maps "pl-PL" to "pl" and maps "fr" or null to "en". Since "en" has no case
            // of its own, it lands in the default branch.
            switch (PelnerelLanguage.Resolve(lang))
            {
                case "de":
                    title = "Pelnerel ist gerade nicht erreichbar";
                    text = "Prüfe deine Internetverbindung und versuche es erneut.";
                    retry = "Erneut versuchen";
                    break;
                case "pl":
                    title = "Pelnerel jest teraz niedostępny";
                    text = "Sprawdź połączenie z internetem i spróbuj ponownie.";
                    retry = "Spróbuj ponownie";
                    break;
                case "es":
                    title = "No se puede conectar con Pelnerel ahora";
                    text = "Comprueba tu conexión a internet y vuelve a intentarlo.";
                    retry = "Reintentar";
                    break;
                case "it":
                    title = "Pelnerel non è raggiungibile ora";
                    text = "Controlla la connessione a internet e riprova.";
                    retry = "Riprova";
                    break;
                default:
                    title = "Pelnerel can't be reached right now";
                    text = "Check your internet connection and try again.";
                    retry = "Retry";
                    break;
            }
            // The styles are inline, so the page needs nothing else to load. The && guard in the
            // button makes a click do nothing when window.sketchup is not defined, rather than
            // raise a script error.
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Pelnerel</title><style>"
                + "body{margin:0;height:100vh;display:flex;flex-direction:column;align-items:center;justify-content:center;"
                + "font-family:'Segoe UI',sans-serif;background:#F4EFE8;color:#2B2B2B;text-align:center;padding:0 24px}"
                + "h1{font-size:18px}p{font-size:13px;color:#5A5248}"
                + "button{padding:10px 20px;border:0;border-radius:8px;background:#FF6B35;color:#fff;font-size:14px;cursor:pointer}"
                + "</style></head><body><h1>" + title + "</h1><p>" + text + "</p>"
                + "<button onclick=\"window.sketchup&&window.sketchup.retryPanel()\">" + retry + "</button></body></html>";
        }
    }
}
