-- Sample records for the README's example, on a database made from schema.sql.
INSERT INTO TBL_CONTACT VALUES
    ('8b0f2c5e-1d7a-4c1e-9f3a-2a6d4b5c6e01', '2026-11-02 09:15:00', 'Adams', 'Ann', 'Acme Tools', 'Boston', '617-555-0101', 40, 1, '1980-03-14 00:00:00', 'Prefers e-mail'),
    ('8b0f2c5e-1d7a-4c1e-9f3a-2a6d4b5c6e02', '2026-10-20 16:40:00', 'Baker', 'Bob', 'Baker & Sons', 'Chicago', '312-555-0102', 12, 0, '1975-11-02 00:00:00', NULL);
INSERT INTO TBL_SECONDARY VALUES
    ('5d3e9a10-0b7c-4f2e-8a1d-7c6b5a4f3e01', '8b0f2c5e-1d7a-4c1e-9f3a-2a6d4b5c6e01', 'Adams', 'Al', '617-555-0199');
INSERT INTO TBL_NOTE VALUES
    ('6a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c01', '8b0f2c5e-1d7a-4c1e-9f3a-2a6d4b5c6e01', '2026-11-01 10:00:00',
     '{\rtf1\ansi{\fonttbl{\f0\fswiss Arial;}}{\colortbl;\red192\green0\blue0;}\f0\fs20 Call back about the {\b new catalogue}\par {\cf1 Caf\''e9} meeting\par}'),
    ('6a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c02', '8b0f2c5e-1d7a-4c1e-9f3a-2a6d4b5c6e02', '2026-10-21 08:30:00', 'Sent the price list');
INSERT INTO TBL_HISTORY VALUES
    ('7b2c3d4e-5f6a-4b7c-9d8e-0f1a2b3c4d01', '8b0f2c5e-1d7a-4c1e-9f3a-2a6d4b5c6e01', '2026-10-30 14:00:00', 'Phone call', 'Left message');
INSERT INTO TBL_ACTIVITY VALUES
    ('9c3d4e5f-6a7b-4c8d-8e9f-1a2b3c4d5e01', '8b0f2c5e-1d7a-4c1e-9f3a-2a6d4b5c6e01', '2026-12-20 11:00:00', 'Meeting at Acme');
INSERT INTO TBL_OPPORTUNITY VALUES
    ('1d4e5f6a-7b8c-4d9e-9f0a-2b3c4d5e6f01', '8b0f2c5e-1d7a-4c1e-9f3a-2a6d4b5c6e01', 'Catalogue order', 2500, 'Proposal');
INSERT INTO TBL_GROUP VALUES
    ('2e5f6a7b-8c9d-4e0f-8a1b-3c4d5e6f7a01', 'Customers', 'Active customers');
INSERT INTO TBL_GROUPMEMBER VALUES
    ('2e5f6a7b-8c9d-4e0f-8a1b-3c4d5e6f7a01', '8b0f2c5e-1d7a-4c1e-9f3a-2a6d4b5c6e01');
