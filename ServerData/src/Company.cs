/*
 * Company entity that can be nested through Owner and Children and holds its Locations; as a data
 * contract it serializes only Name and Code, leaving Id, Owner, Role, ResellerCode and both
 * collections out.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Server.Data
{
    [DataContract(Namespace = "http://quaroren.dk/agent/v1/", Name = "Company")]
    public class Company
    {
        public virtual long Id { get; private set; }
        [DataMember]
        public virtual string Name { get; set; }
        [DataMember]
        public virtual string Code { get; set; }
        public virtual Company Owner { get; set; }
        public virtual CompanyRole Role { get; set; }
        public virtual string ResellerCode { get; set; }

        public Company()
            : this(0)
        {
        }

        /// <summary>
        /// Id can only be set here, and both collections start empty so callers can add to them
        /// without null checks.
        /// </summary>
        public Company(long id)
        {
            Id = id;
            Locations = new List<Location>();
            Children = new List<Company>();
        }

        public virtual IList<Location> Locations { get; private set; }
        public virtual IList<Company> Children { get; private set; }
    }
}
