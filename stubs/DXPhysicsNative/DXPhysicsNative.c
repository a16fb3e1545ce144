/*
 * Stand-in for DXPhysicsNative.dll, the native physics library the engine calls through
 * src/DXPhysicsInterop.cs (not in this repository). A small C shim over Chipmunk 7
 * (Debian libchipmunk-dev) exporting the 45 cdecl functions the engine declares; built as
 * libDXPhysicsNative.so by build.sh beside it. Units are cells and seconds.
 *
 * Handles: a space is a cpSpace*, a body is a Body* (wrapper below), a shape a cpShape*.
 * The managed user data (a GCHandle to the DXPhysicBody) is what queries and callbacks return;
 * bodies whose user data is 0 (being disposed) are skipped. Collision filtering uses the
 * engine's one-sided rule: two bodies collide iff (a.category & b.mask) || (b.category & a.mask).
 * Every export runs under one recursive mutex: queries come from any thread, and managed
 * callbacks run inside Space_Step and may query again.
 */
#define _GNU_SOURCE
#include <chipmunk/chipmunk.h>
#include <chipmunk/chipmunk_unsafe.h>
#include <pthread.h>
#include <stdlib.h>
#include <math.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { float x, y; } Vec2F;				/* PointF / SizeF by value */
typedef int (*CollisionFunc)(void *body1, void *body2);	/* bool = 4-byte int */
typedef void (*SeparationFunc)(void *body1, void *body2);
typedef void (*EntityFunc)(void *data);

/* The engine's DXBodyType numbering. */
enum { TYPE_NONE, TYPE_DYNAMIC, TYPE_KINEMATIC, TYPE_STATIC, TYPE_SENSOR };
/* DXPhysicalShape codes (Body_AddSensor). */
enum { SHAPE_NONE, SHAPE_CIRCLE, SHAPE_RECTANGLE };

typedef struct { CollisionFunc collision; SeparationFunc separation; } World;

typedef struct {
	cpBody *body;
	cpShape *shape;				/* main shape */
	void *managed;
	unsigned category, collisionMask, category2, cbType;
	float w, h, mass;
	int shapeCode;
} Body;

static pthread_mutex_t Lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
#define LOCK pthread_mutex_lock(&Lock)
#define UNLOCK pthread_mutex_unlock(&Lock)

static Body *BodyOf(cpShape *s) { return (Body *)cpShapeGetUserData(s); }

static cpShapeFilter QueryFilter(unsigned mask) { return cpShapeFilterNew(CP_NO_GROUP, CP_ALL_CATEGORIES, mask); }

static void Reindex(Body *b)
{
	cpSpace *space = cpBodyGetSpace(b->body);
	if (space && !cpSpaceIsLocked(space)) cpSpaceReindexShapesForBody(space, b->body);
}

/* ---- collision handler ---- */

static cpBool Begin(cpArbiter *arb, cpSpace *space, cpDataPointer data)
{
	CP_ARBITER_GET_SHAPES(arb, sa, sb);
	Body *a = BodyOf(sa), *b = BodyOf(sb);
	World *w = cpSpaceGetUserData(space);
	cpArbiterSetUserData(arb, NULL);
	/* Shapes added by Body_AddSensor are filtered by Chipmunk with their own masks. */
	if (sa == a->shape && sb == b->shape && !((a->category & b->collisionMask) || (b->category & a->collisionMask))) return cpFalse;
	if (!(a->cbType || b->cbType) || !w->collision || !a->managed || !b->managed) return cpTrue;
	/* The engine reports collisions with non-static entities only (DXEntity.OnCollisionWith). */
	if (cpBodyGetType(a->body) == CP_BODY_TYPE_STATIC || cpBodyGetType(b->body) == CP_BODY_TYPE_STATIC) return cpTrue;
	cpArbiterSetUserData(arb, arb);		/* reported: its separation is reported too */
	return w->collision(a->managed, b->managed) ? cpTrue : cpFalse;
}

static void Separate(cpArbiter *arb, cpSpace *space, cpDataPointer data)
{
	if (!cpArbiterGetUserData(arb)) return;
	cpArbiterSetUserData(arb, NULL);
	CP_ARBITER_GET_SHAPES(arb, sa, sb);
	Body *a = BodyOf(sa), *b = BodyOf(sb);
	World *w = cpSpaceGetUserData(space);
	if (w->separation && a->managed && b->managed) w->separation(a->managed, b->managed);
}

/* ---- space ---- */

EXPORT Vec2F Sumar(int a, int b) { Vec2F r = { (float)(a + b), 0 }; return r; }

EXPORT float Space_IsLocked(cpSpace *space) { LOCK; float r = space && cpSpaceIsLocked(space) ? 1 : 0; UNLOCK; return r; }

EXPORT void Space_Step(cpSpace *space, float timeStep) { LOCK; if (space) cpSpaceStep(space, timeStep); UNLOCK; }

EXPORT cpSpace *Space_Create(float gravityX, float gravityY, int iterations)
{
	LOCK;
	cpSpace *space = cpSpaceNew();
	cpSpaceSetGravity(space, cpv(gravityX, gravityY));
	cpSpaceSetIterations(space, iterations);
	cpSpaceSetCollisionSlop(space, 0.01);	/* the default 0.1 is a tenth of a cell */
	cpSpaceSetUserData(space, calloc(1, sizeof(World)));
	cpCollisionHandler *h = cpSpaceAddDefaultCollisionHandler(space);
	h->beginFunc = Begin;
	h->separateFunc = Separate;
	UNLOCK;
	return space;
}

static void FreeShape(cpBody *body, cpShape *shape, void *space)
{
	cpSpaceRemoveShape(space, shape);
	cpShapeFree(shape);
}

static void FreeBody(cpSpace *space, void *key, void *data)
{
	Body *b = data;
	cpBodyEachShape(b->body, FreeShape, space);
	cpSpaceRemoveBody(space, b->body);
	cpBodyFree(b->body);
	free(b);
}

typedef struct { Body **items; int count, cap; } BodyList;

static void Push(BodyList *l, Body *b)
{
	if (l->count == l->cap) l->items = realloc(l->items, (l->cap = l->cap ? l->cap * 2 : 16) * sizeof(Body *));
	l->items[l->count++] = b;
}

/* Query results: once per body, leaving out bodies being disposed. */
static void Add(BodyList *l, Body *b)
{
	if (!b->managed) return;
	for (int i = 0; i < l->count; i++) if (l->items[i] == b) return;
	Push(l, b);
}

static void CollectBody(cpBody *body, void *l) { Push(l, cpBodyGetUserData(body)); }

EXPORT void Space_Dispose(cpSpace *space)
{
	LOCK;
	BodyList l = { 0 };
	/* Bodies are gathered first: Chipmunk locks the space while iterating. */
	cpSpaceEachBody(space, (cpSpaceBodyIteratorFunc)CollectBody, &l);
	for (int i = 0; i < l.count; i++) FreeBody(space, NULL, l.items[i]);
	free(l.items);
	free(cpSpaceGetUserData(space));
	cpSpaceFree(space);
	UNLOCK;
}

typedef struct { cpVect start; cpShape *shape; cpFloat alpha; } RayHit;

static void RayFunc(cpShape *shape, cpVect point, cpVect normal, cpFloat alpha, void *data)
{
	RayHit *h = data;
	/* Sensors, and a shape the segment starts inside (the caller's own body), do not count. */
	if (alpha < h->alpha && !cpShapeGetSensor(shape) && cpShapePointQuery(shape, h->start, NULL) >= 0) { h->shape = shape; h->alpha = alpha; }
}

/* The first shape hit on a->b, or NULL; alpha in [0,1] along the segment. */
static RayHit Ray(cpSpace *space, float x1, float y1, float x2, float y2, float radius, unsigned mask)
{
	RayHit h = { cpv(x1, y1), NULL, 1 };
	if (space) cpSpaceSegmentQuery(space, h.start, cpv(x2, y2), radius, QueryFilter(mask), RayFunc, &h);
	return h;
}

EXPORT void *Space_RayCast(cpSpace *space, float x1, float y1, float x2, float y2, float radius, unsigned mask)
{
	LOCK;
	RayHit h = Ray(space, x1, y1, x2, y2, radius, mask);
	void *r = h.shape ? BodyOf(h.shape)->managed : NULL;
	UNLOCK;
	return r;
}

EXPORT float Space_GetAvailableSpace(cpSpace *space, float x1, float y1, float x2, float y2, float radius, unsigned mask)
{
	LOCK;
	float len = (float)(cpvdist(cpv(x1, y1), cpv(x2, y2)) * Ray(space, x1, y1, x2, y2, radius, mask).alpha);
	UNLOCK;
	return len;
}

static void CollectShape(cpShape *shape, void *l) { Add(l, BodyOf(shape)); }
static void CollectShapeAt(cpShape *shape, cpVect p, cpFloat d, cpVect g, void *l) { Add(l, BodyOf(shape)); }

static void CallEach(BodyList *l, EntityFunc func)
{
	for (int i = 0; i < l->count; i++) func(l->items[i]->managed);
	free(l->items);
}

EXPORT void Space_GetBodiesInArea(cpSpace *space, float x1, float y1, float x2, float y2, unsigned mask, EntityFunc func)
{
	LOCK;
	BodyList l = { 0 };
	/* x1,y1 = left/top and x2,y2 = right/bottom with y growing down, i.e. Chipmunk's l,b,r,t. */
	if (space) cpSpaceBBQuery(space, cpBBNew(x1, y1, x2, y2), QueryFilter(mask), CollectShape, &l);
	CallEach(&l, func);
	UNLOCK;
}

EXPORT void Space_GetBodiesInRadius(cpSpace *space, float x, float y, float radius, unsigned mask, EntityFunc func)
{
	LOCK;
	BodyList l = { 0 };
	if (space) cpSpacePointQuery(space, cpv(x, y), radius, QueryFilter(mask), CollectShapeAt, &l);
	CallEach(&l, func);
	UNLOCK;
}

EXPORT void *Space_GetNearestBody(cpSpace *space, float x, float y, float radius, unsigned mask)
{
	LOCK;
	void *r = NULL;
	cpPointQueryInfo info;
	cpShape *s = space ? cpSpacePointQueryNearest(space, cpv(x, y), radius, QueryFilter(mask), &info) : NULL;
	if (s) r = BodyOf(s)->managed;
	UNLOCK;
	return r;
}

EXPORT int Space_GetBodiesInRadiusFast(cpSpace *space, float x, float y, float radius, unsigned mask, int maxElements, void **elements)
{
	LOCK;
	BodyList l = { 0 };
	cpVect p = cpv(x, y);
	int n = 0;
	/* Bounding boxes around the circle, then a test of each body's centre. */
	if (space) cpSpaceBBQuery(space, cpBBNewForCircle(p, radius), QueryFilter(mask), CollectShape, &l);
	for (int i = 0; i < l.count && n < maxElements; i++)
		if (cpvdist(cpBodyGetPosition(l.items[i]->body), p) <= radius) elements[n++] = l.items[i]->managed;
	free(l.items);
	UNLOCK;
	return n;
}

EXPORT void Space_SetCollisionCallback(cpSpace *space, CollisionFunc func) { LOCK; ((World *)cpSpaceGetUserData(space))->collision = func; UNLOCK; }

EXPORT void Space_SetSeparationCallback(cpSpace *space, SeparationFunc func) { LOCK; ((World *)cpSpaceGetUserData(space))->separation = func; UNLOCK; }

/* ---- bodies ---- */

static void SetBoxVerts(cpShape *shape, float w, float h)
{
	cpVect v[4] = { cpv(w / 2, -h / 2), cpv(w / 2, h / 2), cpv(-w / 2, h / 2), cpv(-w / 2, -h / 2) };
	cpPolyShapeSetVertsRaw(shape, 4, v);
}

static cpShape *AddShape(Body *b, int code, float w, float h)
{
	cpShape *s = code == SHAPE_RECTANGLE ? cpBoxShapeNew(b->body, w, h, 0) : cpCircleShapeNew(b->body, w / 2, cpvzero);
	cpShapeSetUserData(s, b);
	return cpSpaceAddShape(cpBodyGetSpace(b->body), s);
}

/* A dynamic body centred at (x,y) with moment INFINITY (never rotates); the type follows by Body_SetType. */
static Body *NewBody(cpSpace *space, float mass, float x, float y, int code, float w, float h)
{
	LOCK;
	Body *b = calloc(1, sizeof(Body));
	b->body = cpSpaceAddBody(space, cpBodyNew(mass, INFINITY));
	cpBodySetUserData(b->body, b);
	cpBodySetPosition(b->body, cpv(x, y));
	b->mass = mass; b->w = w; b->h = h; b->shapeCode = code;
	b->category = b->collisionMask = CP_ALL_CATEGORIES;
	b->shape = AddShape(b, code, w, h);
	UNLOCK;
	return b;
}

EXPORT Body *Body_Create(cpSpace *space, float mass, float x, float y, float radius) { return NewBody(space, mass, x, y, SHAPE_CIRCLE, radius * 2, radius * 2); }

EXPORT Body *Body_CreateCircle(cpSpace *space, float mass, float x, float y, float radius) { return NewBody(space, mass, x, y, SHAPE_CIRCLE, radius * 2, radius * 2); }

EXPORT Body *Body_CreateRectangle(cpSpace *space, float mass, float x, float y, float width, float height) { return NewBody(space, mass, x, y, SHAPE_RECTANGLE, width, height); }

EXPORT void *Body_AddSensor(Body *b, int shape, float width, float height, unsigned categoryMask, unsigned collisionMask)
{
	LOCK;
	cpShape *s = AddShape(b, shape, width, height);
	cpShapeSetSensor(s, cpTrue);
	cpShapeSetFilter(s, cpShapeFilterNew(CP_NO_GROUP, categoryMask, collisionMask));
	UNLOCK;
	return s;
}

/* Removes and frees the body and its shapes; while the space is stepping, right after the step. */
EXPORT void Body_Dispose(Body *b)
{
	LOCK;
	cpSpace *space = cpBodyGetSpace(b->body);
	if (cpSpaceIsLocked(space)) cpSpaceAddPostStepCallback(space, FreeBody, b, b);
	else FreeBody(space, NULL, b);
	UNLOCK;
}

EXPORT Vec2F Body_GetSize(Body *b) { Vec2F r = { b->w, b->h }; return r; }

EXPORT void Body_SetSize(Body *b, float width, float height)
{
	LOCK;
	b->w = width; b->h = height;
	if (b->shapeCode == SHAPE_RECTANGLE) SetBoxVerts(b->shape, width, height);
	else { b->h = width; cpCircleShapeSetRadius(b->shape, width / 2); }
	Reindex(b);
	UNLOCK;
}

static Vec2F V(cpVect v) { Vec2F r = { (float)v.x, (float)v.y }; return r; }

EXPORT Vec2F Body_GetPosition(Body *b) { LOCK; Vec2F r = V(cpBodyGetPosition(b->body)); UNLOCK; return r; }

EXPORT void Body_SetPosition(Body *b, float x, float y) { LOCK; cpBodySetPosition(b->body, cpv(x, y)); Reindex(b); UNLOCK; }

EXPORT Vec2F Body_GetVelocity(Body *b) { LOCK; Vec2F r = V(cpBodyGetVelocity(b->body)); UNLOCK; return r; }

EXPORT void Body_SetVelocity(Body *b, float x, float y) { LOCK; cpBodySetVelocity(b->body, cpv(x, y)); UNLOCK; }

EXPORT Vec2F Body_GetForce(Body *b) { LOCK; Vec2F r = V(cpBodyGetForce(b->body)); UNLOCK; return r; }

EXPORT void Body_SetForce(Body *b, float x, float y) { LOCK; cpBodySetForce(b->body, cpv(x, y)); UNLOCK; }

EXPORT int Body_GetType(Body *b)
{
	LOCK;
	cpBodyType t = cpBodyGetType(b->body);
	int r = cpShapeGetSensor(b->shape) ? TYPE_SENSOR : t == CP_BODY_TYPE_STATIC ? TYPE_STATIC : t == CP_BODY_TYPE_KINEMATIC ? TYPE_KINEMATIC : TYPE_DYNAMIC;
	UNLOCK;
	return r;
}

/* Sensor = a kinematic body whose main shape only reports overlaps. */
EXPORT void Body_SetType(Body *b, int type)
{
	LOCK;
	cpBodyType t = type == TYPE_STATIC ? CP_BODY_TYPE_STATIC : (type == TYPE_KINEMATIC || type == TYPE_SENSOR) ? CP_BODY_TYPE_KINEMATIC : CP_BODY_TYPE_DYNAMIC;
	if (cpBodyGetType(b->body) != t) {
		cpBodySetType(b->body, t);
		/* Chipmunk recomputes a dynamic body's mass from its (massless) shapes: restore it. */
		if (t == CP_BODY_TYPE_DYNAMIC) { cpBodySetMass(b->body, b->mass); cpBodySetMoment(b->body, INFINITY); }
	}
	cpShapeSetSensor(b->shape, type == TYPE_SENSOR);
	UNLOCK;
}

EXPORT void *Body_GetUserData(Body *b) { return b->managed; }

EXPORT void Body_SetUserData(Body *b, void *data) { LOCK; b->managed = data; UNLOCK; }

EXPORT int Body_Collides(Body *a, Body *b)
{
	LOCK;
	cpShapeCacheBB(a->shape);
	cpShapeCacheBB(b->shape);
	int r = cpShapesCollide(a->shape, b->shape).count > 0;
	UNLOCK;
	return r;
}

EXPORT unsigned Body_GetCategoryMask(Body *b) { return b->category; }

EXPORT unsigned Body_GetCollisionMask(Body *b) { return b->collisionMask; }

EXPORT void Body_SetCategoryMask(Body *b, unsigned mask)
{
	LOCK;
	b->category = mask;
	cpShapeSetFilter(b->shape, cpShapeFilterNew(CP_NO_GROUP, mask, CP_ALL_CATEGORIES));
	UNLOCK;
}

EXPORT void Body_SetCollisionMask(Body *b, unsigned mask) { LOCK; b->collisionMask = mask; UNLOCK; }

EXPORT unsigned Body_GetCategory(Body *b) { return b->category2; }

EXPORT void Body_SetCategory(Body *b, unsigned category) { LOCK; b->category2 = category; UNLOCK; }

EXPORT float Body_GetMass(Body *b) { LOCK; float r = (float)cpBodyGetMass(b->body); UNLOCK; return r; }

/* Chipmunk only takes a mass for dynamic bodies, and it must be positive. */
EXPORT void Body_SetMass(Body *b, float mass)
{
	LOCK;
	if (mass > 0) b->mass = mass;
	if (mass > 0 && cpBodyGetType(b->body) == CP_BODY_TYPE_DYNAMIC) cpBodySetMass(b->body, mass);
	UNLOCK;
}

EXPORT void Body_ApplyImpulseAtWorldPoint(Body *b, float ix, float iy, float wx, float wy) { LOCK; cpBodyApplyImpulseAtWorldPoint(b->body, cpv(ix, iy), cpv(wx, wy)); UNLOCK; }

EXPORT void Body_ApplyForceAtWorldPoint(Body *b, float fx, float fy, float wx, float wy) { LOCK; cpBodyApplyForceAtWorldPoint(b->body, cpv(fx, fy), cpv(wx, wy)); UNLOCK; }

EXPORT cpShape *Body_GetShape(Body *b) { return b->shape; }

EXPORT void *Shape_GetUserData(cpShape *shape) { return BodyOf(shape)->managed; }

EXPORT unsigned Body_GetCollisionCallbackType(Body *b) { return b->cbType; }

EXPORT void Body_SetCollisionCallbackType(Body *b, unsigned type) { LOCK; b->cbType = type; UNLOCK; }
