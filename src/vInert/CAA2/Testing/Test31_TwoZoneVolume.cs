/*
 * Same wizard jump as the get-volume test, but with 2 as the last argument.
 */
namespace CAA2.Testing {
	public static class Test31_TwoZoneVolume {
		public static void run(string title) {
			xWizard.xWizardFrame.goToPage("btnGetVolume", false, 2);

		}
	}
}
