/*
 * Serializable entry with an Id, a ParentId and a Name; IsExpanded starts as true for each new
 * instance.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [Serializable]
    public class ProjectEntry : IHasId
    {
        public int    Id           {   get; set; }
        public int    ParentId     {   get; set; }
        public string Name         {   get; set; }
        public bool   IsExpanded   {   get; set; } = true;
    }
}
