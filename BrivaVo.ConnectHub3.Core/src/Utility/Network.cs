/*
 * Internet check: requests the client's BaseAddress (a "generate_204"-style probe URL) and reports
 * whether it answered with a success status. No address, no answer or any error means offline.
 */
namespace BrivaVo.ConnectHub3.Core.Utility
{
    public static class Network
    {
        public static async Task<bool> IsConnectedNetwork(HttpClient client)
        {
            try
            {
                using var response = await client.GetAsync(client.BaseAddress, HttpCompletionOption.ResponseHeadersRead);
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
