/*
 * A generated practice question, with its difficulty defaulting to "medium" and what it tests.
 */
namespace InterviewPractice.Core.Models;

public sealed class GeneratedQuestion
{
    public string Question { get; set; } = "";
    public string Difficulty { get; set; } = "medium";
    public string WhatItTests { get; set; } = "";
}
