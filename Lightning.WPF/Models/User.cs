/*
 * Models a user with names, email and company memberships, and resolves a company id to
 * id-and-name information.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lightning.WPF.Models
{
    public class User
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// A null first or last name leaves a leading or trailing space, since null concatenates as
        /// empty.
        /// </summary>
        public string DisplayName { get { return FirstName + " " + LastName; } }
        public List<Company> Companies { get; set; }

        public CompanyUserInfo GetCompanyUserInfo(string companyId)
        {
            // The first company with a matching id wins; a null Companies list makes this throw.
            var companyName = Companies.FirstOrDefault(x => x.Id == companyId)?.Name;

            // An unmatched id, or a match with a null name, falls back to the placeholder name.
            if (companyName == null)
            {
                companyName = "Unknown Company Name";
            }

            return new CompanyUserInfo()
            {
                CompanyId = companyId,
                CompanyName = companyName
            };
        }
    }
}
