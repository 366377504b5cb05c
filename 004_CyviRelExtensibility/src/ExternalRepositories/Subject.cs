/*
 * Base for the users and groups that permissions refer to. Factory methods build a UserSubject or
 * UserGroupSubject from an id and a name. The shared comparer matches subjects by identity Id
 * alone.
 */
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
    [Serializable]
    public abstract class Subject
    {
        private class Comparer : IEqualityComparer<Subject>
        {
            public bool Equals(Subject x, Subject y)
            {
                // Ignores Name and subject type, so a user and a group with the same Id are equal;
                // null subjects or identities compare as a null Id.
                return (x?.Identity?.Id == y?.Identity?.Id);
            }

            public int GetHashCode(Subject obj)
            {
                // Throws when the subject, its identity or its Id is null.
                return obj.Identity.Id.GetHashCode();
            }
        }

        public static IEqualityComparer<Subject> EqualityComparer { get; } = new Comparer();

        public static UserSubject User(string id, string name)
        {
            return new UserSubject(id, name);
        }

        public static UserGroupSubject Group(string id, string name)
        {
            return new UserGroupSubject(id, name);
        }

        public static Subject Create(SubjectType subjectType, string id, string name)
        {
            switch (subjectType)
            {
                case SubjectType.User:
                    return User(id, name);
                case SubjectType.Group:
                    return Group(id, name);
                // Any SubjectType value other than User or Group throws NotImplementedException.
                default:
                    throw new NotImplementedException(
                        $"Creating subject of type {subjectType} has not been implemented.");
            }
        }

        public Identity Identity { get; }

        public string Name { get; }

        public SubjectType SubjectType { get; }

        protected Subject(Identity identity, string name, SubjectType subjectType)
        {
            Identity = identity;
            Name = name;
            SubjectType = subjectType;
        }
    }
}
