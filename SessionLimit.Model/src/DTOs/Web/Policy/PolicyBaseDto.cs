/*
 * Holds a policy's name, which validation requires, and its description.
 */
using System.ComponentModel.DataAnnotations;

namespace SessionLimit.Model.DTOs.Web.Policy
{
    public class PolicyBaseDto
    {
        [Required]
        public string Name { get; set; }

        public string Description { get; set; }
    }

}
