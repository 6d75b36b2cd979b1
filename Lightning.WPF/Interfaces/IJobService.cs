/*
 * Contract for creating a job on an API server from a description, model size, user and company
 * name.
 */
using Lightning.WPF.Models;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces;

public interface IJobService
{
    Task<Job> CreateJob(string description, long modelFileSizeBytes, User user, string lightningAPIServerURL, string companyName);
}
