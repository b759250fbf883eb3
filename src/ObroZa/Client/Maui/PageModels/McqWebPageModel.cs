/*
 * Builds relative query strings for a web page that runs or reports an exam attempt, from the
 * active exam details, a stored product id and the current access token. Assigning ExamDetails
 * triggers LoadAttempt, which picks an attempt and publishes the query through ReportText.
 * ShowReport builds a separate query on demand and returns it. Both builders read the shared
 * examDetails field, so ExamDetails must be set before ShowReport is called, or it throws a
 * NullReferenceException.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Maui.Services;
using ObroZa.Client.Maui.Utils;
using ObroZa.Shared.Dtos.RioExam;
using ObroZa.Shared.Services.Contracts;
using System.Text.Json;

namespace ObroZa.Client.Maui.PageModels
{
    public partial class McqWebPageModel : ObservableObject
    {
        public int ExamAttemptId { get; set; }
        private readonly BCCrypt _objenc = new BCCrypt();
        [AutoInject] private readonly IAuthTokenProvider _authTokenProvider;
        [AutoInject] public readonly IStorageService _storageService;

        [ObservableProperty]
        private string reportText;
        [ObservableProperty]
        private ActiveExamDetailsDto examDetails;

        /// <summary>
        /// The generated hook runs after the field already holds value, so a null value skips
        /// loading. Reassigning through the property raises nothing, because the toolkit setter
        /// ignores an equal value. Being async void, any exception is discarded by the empty catch.
        /// </summary>
        async partial void OnExamDetailsChanged(ActiveExamDetailsDto value)
        {
            try
            {
                if (examDetails != null)
                {
                    ExamDetails = value;
                    await LoadAttempt();
                }
            }
            catch { }
        }

        [RelayCommand]
        public async Task ClosePage()
        {
            await Application.Current.MainPage.Navigation.PopAsync();
        }
        public static string Confkey()
        {
             return "REPLACE_WITH_AES_KEY";
        }


        private string encryptWithAes(string text)
        {
            var encryptedData = _objenc.AESEncryption(text, Confkey(), false);
            return encryptedData;
        }

        private async Task LoadAttempt()
        {
            try
            {
                // Takes the lowest Id among attempts whose EStatus is neither 7 nor 8, else 0.
                // Example: Id 5 with status 8, Id 6 with status 2 and Id 9 with status 1 give 6.
                ExamAttemptId = examDetails.examAttemptList.ExamAttempts.Where(x => x.EStatus != 8 && x.EStatus != 7).Any() ? examDetails.examAttemptList.ExamAttempts.Where(x => x.EStatus != 8 && x.EStatus != 7).Min(x => x.Id) : 0;

                // Zero means no attempt qualified, and ReportText then keeps its previous value.
                if (ExamAttemptId != 0)
                {
                    var accessToken = await _authTokenProvider.GetAccessTokenAsync();

                    var productId = await _storageService.GetItem("productId");
                    // Parsing and reformatting turns a stored "042" into "42". Non-numeric text
                    // throws, which is caught below.
                    string testId = System.Convert.ToInt32(productId).ToString();

                    var row = System.Convert.ToInt32(examDetails.ActiveContent.Id);
                    var tbl = examDetails.ActiveProduct.Id;

                    // The stored product id is the test, the token goes as both sname and email,
                    // Row is the content id and tbl the activation.
                    var qString = string.Format(
                        "{0}{1}&Row={2}&sname={3}&email={3}&tbl={4}&attemptId={5}",
                        "Testimonial/TestBPAttempt.aspx?test=",
                        testId, row, accessToken, tbl, ExamAttemptId);
                    ReportText = qString;
                }
            }
            catch (Exception e)
            {
                // Any failure is shown as an alert and leaves ReportText unchanged.
                await Application.Current.MainPage.DisplayAlert("Example Learning Center", e.Message, "Ok");

                return;
            }
            return;
        }

        public async Task<string> ShowReport()
        {
            // The report uses the highest Id with EStatus 1 or 8, else 0. It sends no Row or tbl,
            // sends the token as sname and email, and errors reach the caller.
            var reportAttemptId = examDetails.examAttemptList.ExamAttempts.Where(x => x.EStatus == 1 || x.EStatus == 8).Any() ? examDetails.examAttemptList.ExamAttempts.Where(x => x.EStatus == 1 || x.EStatus == 8).Max(x => x.Id) : 0;

            var accessToken = await _authTokenProvider.GetAccessTokenAsync();

            var semail = accessToken.ToString();
            var productId = await _storageService.GetItem("productId");
            string testId = System.Convert.ToInt32(productId).ToString();

            // Example: Id 4 with status 1, Id 7 with status 8 and Id 9 with status 2 give
            // attemptId=7.
            var qString = string.Format(
                "{0}{1}&sname={2}&email={2}&attemptId={3}",
                "Testimonial/TestBPAttempt.aspx?test=",
                testId, semail, reportAttemptId);
            return qString;
        }
    }
}
