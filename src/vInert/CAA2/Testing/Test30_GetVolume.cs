/*
 * Moves the wizard to the page keyed "btnGetVolume", with arguments false and 0.
 */
namespace CAA2.Testing {
	public static class Test30_GetVolume {
		public static void run(string title) {
			xWizard.xWizardFrame.goToPage("btnGetVolume", false, 0);
		}
	}
}
