/*
 * Asks the xAI chat completions API, with live search on, for up to six labour, material and
 * equipment lines with public net PLN prices for one estimate position. It then turns the reply
 * into an RmsPriceDraft. The prompt fixes the JSON shape that RmsPriceDraftParser reads. The
 * message content is taken from the first choice, and a non-success status gives an empty draft
 * whose note shows the numeric status code.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Cysator.Domain;

namespace Cysator.Desktop.PriceDraft;

public sealed class XaiRmsDraftClient
{
    private readonly System.Net.Http.HttpClient _http;

    public XaiRmsDraftClient(System.Net.Http.HttpClient http)
    {
        _http = http;
    }

    public System.Threading.Tasks.Task<RmsPriceDraft> SearchAsync(string apiKey, string positionName, string unit, System.Threading.CancellationToken cancellationToken)
    {
        // Passes a null kind, so the prompt gets no requested-kind sentence.
        return SearchAsync(apiKey, positionName, unit,  null, cancellationToken);
    }

    public async System.Threading.Tasks.Task<RmsPriceDraft>  SearchAsync(string apiKey, string positionName, string unit, string requestedKind, System.Threading.CancellationToken cancellationToken)
    {
        // Only exactly "R", "M" or "S" adds a sentence. Null, lowercase or any other value adds
        // nothing.
        string requested = requestedKind is "R" or "M" or "S" ?  " Szukany nakład: " + requestedKind + "."  : string.Empty;
        // positionName must be non-null because it is trimmed. The unit clause is left out when
        // unit is blank.
        string prompt ="Pozycja kosztorysu: "+ positionName.Trim() + (string.IsNullOrWhiteSpace(unit) ? "" :  " jednostka: " + unit.Trim()) + "." +
            requested +  " Podaj do 6 nakładów RMS (R robocizna, M materiał, S sprzęt) z publiczną ceną netto w PLN, bez VAT." +
            " To koszt własny pozycji: prawdziwe R, M i S. Nie dopasowuj cen do założonej sumy. Nie wliczaj w cenę narzutów Kp i Z ani marży." +
            " R bierz tylko z faktury, przetargu albo oferty ze stawką roboczogodziny do rozliczenia. Ogłoszenie z płacą pracownika nie jest R. Normy godzin nie wymyślaj." +
            " M to aktualna cena zakupu netto za jednostkę pozycji, bez ukrytego narzutu. Odpad dolicz tylko gdy źródło go podaje. Nie doliczaj procentu zakupu ani transportu, którego nie ma w ofercie." +
            " S to realny najem albo stawka zastąpienia z oferty. Gdy rynek sprzedaje dzień albo ryczałt, podaj tę jednostkę i nie rozbijaj jej na godziny." +
            " Każda linia musi mieć adres https oferty sklepu, przetargu albo faktury." +
            " Nie używaj Intercenbud, Sekocenbud, Athenasoft, Norma, KNR ani Kobra." +
            " Nie wymyślaj nakładów z katalogów i nie przenoś ilości między pozycjami." +
            " Gdy nie ma oferty, zwróć pustą listę." +
            " Dodaj amount tylko gdy karta towaru podaje ilość na 1 jednostkę pozycji. Gdy cena jest już za tę jednostkę, amount=1. Inaczej pomiń amount." +
            " Odpowiedź wyłącznie JSON: {\"lines\":[{\"kind\":\"M\",\"name\":\"\",\"unit\":\"szt\",\"unitPriceNet\":1.0,\"amount\":1,\"url\":\"https://\",\"title\":\"\"}]}";
        // Anonymous-object property names are serialized as written, which is why
        // search_parameters keeps its snake-case key.
        string body = JsonSerializer.Serialize(new { model =  "grok-4", messages = new[]  { new { role =  "user", content = prompt } },  search_parameters = new { mode =  "on" } });
        using HttpRequestMessage request = new HttpRequestMessage(System.Net.Http.HttpMethod.Post,  "https://api.x.ai/v1/chat/completions");
        // Whitespace around the key is removed before it goes into the Bearer header.
        request.Headers.Authorization = new AuthenticationHeaderValue( "Bearer", apiKey.Trim());
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using  var response = await _http.SendAsync(request, cancellationToken);
        // The body is read even on failure, but it is parsed only when the status is a success.
        string json = await response.Content.ReadAsStringAsync(cancellationToken);
        return response.IsSuccessStatusCode ? RmsPriceDraftParser.Parse(ReadContent(json)) :  RmsPriceDraft.Empty("Usługa cen nie odpowiedziała ("+ (int)response.StatusCode+  ").");
    }

    private static string ReadContent(string responseJson)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(responseJson);
            // Any reply without choices[0].message.content, or with unparsable JSON, makes
            // ReadContent return an empty string instead of throwing.
            return document.RootElement.GetProperty("choices")[0].GetProperty("message")
                .GetProperty("content").GetString() ?? string.Empty;
        }
        catch (System.Exception)
        {
            return string.Empty;
        }
    }
}
