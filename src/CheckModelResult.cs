/*
 * Carries two integer values, ExistFeature and ExistStep, as plain settable properties with no
 * logic.
 */
namespace Galrarix.Api
{
    public class CheckModelResult
    {
        public int ExistFeature
        {
            get; set;
        }
        public int ExistStep
        {
            get; set;
        }
    }
}
