/*
 * Exposes a read-only integer Id plus a settable Guid reference and key bytes.
 */
using System;

namespace IpPbx.Configuration.Controller.Model
{
    public interface ITokenReference
    {
        int Id { get; }

        Guid Reference { get; set; }

        byte[] Key { get; set; }
    } // interface
} // namespace 
