/*
 * Defines interview session types and statuses from Draft through Ended or Failed, each member
 * with an explicit integer value.
 */
namespace InterviewPractice.Core.Models;

public enum InterviewSessionType
{
    Interview = 0,
    Regular = 1,
    Mock = 2
}

public enum InterviewSessionStatus
{
    Draft = 0,
    Ready = 1,
    Connecting = 2,
    Ongoing = 3,
    Paused = 4,
    Ended = 5,
    Failed = 6
}
