using System;
using Xamarin.Forms;
using TorraLin.Views;
using TorraLin.Data;
using TorraLin.Model;

namespace TorraLin
{
	public class App : Application
	{
		private TorraLinDB database;
		public static ControlListPage controlPage;

		public App()
		{
			//Database har to be initialized before the MainPage is modified.
			//Otherwise any view will try to call the dabase before is initialized and some process will fail.
			try
			{
				database = new TorraLinDB();

				MainPage = new NavigationPage(new SplashScreen());
			}
			catch (Exception)
			{
				
			}
		}

		/// <summary>
		/// async void: an exception thrown after an await here is not returned to any caller. If
		/// the constructor's catch swallowed a database failure, database is null and the first
		/// await throws.
		/// </summary>
		protected async override void OnStart()
		{
			await database.DebugWriteFormTypesCount();
			await database.DebugWriteDraftTypesCount();
			await database.DebugWriteUsersCount();
			await database.DebugWriteSettingsCount();
			// Server URL and debug mode are loaded before any JsonService call below.
			await global.SetGlobalServerURL(database);
			await global.SetGlobalDebugMode(database);
			var userFromLocalDB = await database.GetFirstUser();

			if (userFromLocalDB == null)
			{
				// With no stored user the login page is the root; logging follows the page switch,
				// so a logging failure still leaves the login page shown.
				MainPage = new NavigationPage(new LoginPage(database)) { BarBackgroundColor = global.colorBlueGarvetec, BarTextColor = Color.White };
				await database.AddLogMessage("There is no user in the local DB. Redirecting to Login Page.");
			}
			else
			{
				// When the server is unreachable the stored user is trusted and the forms list
				// opens; only a reachable server can send the user back to login.
				bool serverIsOnline = await JsonService.IsServerOnline();

				if (serverIsOnline)
				{
					bool isValid = await JsonService.IsUserValid(userFromLocalDB);

					if (isValid)
					{
						// False marks this as a restored session, not a fresh login.
						MainPage = OpenFormListPage(false, userFromLocalDB);

						await database.AddLogMessage("There is an user in the local DB and it was validated with the server. Redirecting to Forms Page.");
					}
					else
					{
						MainPage = new NavigationPage(new LoginPage(database)) { BarBackgroundColor = global.colorBlueGarvetec, BarTextColor = Color.White };

						await database.AddLogMessage("There is an user in the local DB but it is no longer valid on the server. Redirecting to Login Page.");
					}
				}
				else
				{
					MainPage = OpenFormListPage(false, userFromLocalDB);

					await database.AddLogMessage("There is an user in the local DB but there is no connection with the server. Redirecting to Forms Page.");
				}
			}
		}

		private NavigationPage OpenFormListPage(bool _firstTimeLoggedIn, Users _userFromLocalDB)
		{
			global.loggedUser = _userFromLocalDB;
			FormListPage formListPage = new FormListPage(database);
			formListPage.firstTimeLoggedIn = _firstTimeLoggedIn;
			NavigationPage navPage = new NavigationPage(formListPage) { BarBackgroundColor = global.colorBlueGarvetec, BarTextColor = Color.White };
			//Add loginpage manually into the stack to make sure that the login page is opened when the back button is pressed.
			//If the login page is avoided by the condition just the first time then FormListPage is the first page in the stack and NavigationPage gets a Crash.
			navPage.Navigation.InsertPageBefore(new LoginPage(database), formListPage);
			return navPage;
		}

		protected override void OnSleep()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume()
		{
			// Handle when your app resumes
		}
	}
}
